/*
 * Checks FlashLocalConnection between two objects in this process. A connection listens under its
 * first name and sends to its second, and a message reaches only a listener of that name. The same
 * pair of names cannot be opened twice until the first connection is closed.
 */
using System;
using Autodesk.AutoCAD.ButterflyExt.Utilities;
using Xunit;

namespace Tests
{
    public class LocalConnectionTests
    {
        [Fact]
        public void TwoConnectionsExchangeAMessageEachWay()
        {
            FlashLocalConnection addIn = new FlashLocalConnection("exchange-TX", "exchange-RX");
            FlashLocalConnection page = new FlashLocalConnection("exchange-RX", "exchange-TX");
            try
            {
                string toAddIn = null;
                string toPage = null;
                addIn.MessageReceived += (methodName, message) => toAddIn = methodName + "|" + message;
                page.MessageReceived += (methodName, message) => toPage = methodName + "|" + message;

                // Each side sends to the name the other listens under. PumpUntil keeps this
                // thread's message loop running for up to 10 s while waiting for the handler to
                // fire.
                page.sendMessage("BrowserLogoutClicked", "true;nonce");
                Assert.True(Programs.PumpUntil(() => toAddIn != null, 10000));
                addIn.sendMessage("handleAutocadRequestCallback", "5;12");
                Assert.True(Programs.PumpUntil(() => toPage != null, 10000));

                Assert.Equal("BrowserLogoutClicked|true;nonce", toAddIn);
                Assert.Equal("handleAutocadRequestCallback|5;12", toPage);
            }
            finally
            {
                addIn.Close();
                page.Close();
            }
        }

        [Fact]
        public void AMessageToAnotherNameIsNotDelivered()
        {
            FlashLocalConnection listener = new FlashLocalConnection("listener-TX", "listener-RX");
            // Sends to nobody-RX, which no connection listens under, so the listener must stay
            // silent for the whole second.
            FlashLocalConnection sender = new FlashLocalConnection("sender-TX", "nobody-RX");
            try
            {
                bool received = false;
                listener.MessageReceived += (methodName, message) => received = true;
                sender.sendMessage("clientKeepAlive", "");
                Assert.False(Programs.PumpUntil(() => received, 1000));
            }
            finally
            {
                listener.Close();
                sender.Close();
            }
        }

        [Fact]
        public void ANameIsTakenUntilItsConnectionCloses()
        {
            FlashLocalConnection first = new FlashLocalConnection("taken-TX", "taken-RX");
            Assert.Throws<InvalidOperationException>(() => new FlashLocalConnection("taken-TX", "taken-RX"));
            first.Close();
            // This succeeds only because the first connection released the names when it was
            // closed.
            new FlashLocalConnection("taken-TX", "taken-RX").Close();
        }
    }
}
