/*
 * Exercises FlashLocalConnection with pairs of connections in one process that share the machine's
 * section. The tests send a message each way between an add-in pair and a pair under a page's
 * domain names, check that a name nobody listens under gets nothing, and check that a listen name
 * is held until Close. Ticks of the Windows Forms polling timer need this thread to handle
 * messages, so each wait goes through Programs.PumpUntil. Close runs in finally so the names leave
 * the shared listener table.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.ButterflyExt;
using Autodesk.AutoCAD.ButterflyExt.Utilities;
using Xunit;

namespace Tests
{
    public class LocalConnectionTests
    {
        // The scan size comes with the client data that MainApp.InitializeApp loads, which cannot run here (WPF).
        static LocalConnectionTests()
        {
            // FindDomain reads maxLocalConnectionScanSize on each poll until a domain is found, so
            // the value must be set before any connection polls.
            ClientData clientData = new ClientData();
            clientData.maxLocalConnectionScanSize = 200;
            typeof(MainApp).GetField("_clientData", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(MainApp.Instance, clientData);
        }

        [Fact]
        public void TheAddInAndAPageUnderItsDomainExchangeAMessageEachWay()
        {
            // The add-in's first poll finds example.com:exchange-RX, which ends with :exchange-RX,
            // so it takes example.com as its domain and adds example.com:exchange-TX. The page's
            // message to that name then matches, and the add-in's reply goes to
            // example.com:exchange-RX.
            FlashLocalConnection addIn = new FlashLocalConnection("exchange-TX", "exchange-RX");
            // The page's player puts the page's domain before both names.
            FlashLocalConnection page = new FlashLocalConnection("example.com:exchange-RX", "example.com:exchange-TX");
            try
            {
                string toAddIn = null;
                string toPage = null;
                addIn.MessageReceived += (methodName, message) => toAddIn = methodName + "|" + message;
                page.MessageReceived += (methodName, message) => toPage = methodName + "|" + message;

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
            // Nothing listens under nobody-RX, so the listener's polls skip the message; it is
            // freed as stale only after 3000 ms, well past the 1000 limit below.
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
            // The name is still in the table, so the constructor throws; once Close removes it, a
            // new connection may take it again.
            Assert.Throws<InvalidOperationException>(() => new FlashLocalConnection("taken-TX", "taken-RX"));
            first.Close();
            new FlashLocalConnection("taken-TX", "taken-RX").Close();
        }
    }
}
