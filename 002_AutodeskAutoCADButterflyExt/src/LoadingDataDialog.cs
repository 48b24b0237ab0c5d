/*
 * Shows a wait box that checks the shared client data every 600 ms and closes once that data
 * reports it is initialized, animating dots on its label in the meantime. A second, 20-second
 * timer closes the box and raises FailedLoadingData if loading never finishes. Both are Windows
 * Forms timers, so their ticks run on the UI thread and never overlap.
 */
using System;
using System.Windows.Forms;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.ButterflyExt
{
    public partial class LoadingDataDialog : Form
    {
        private Timer timer;
        private Timer failedLoadingTimer;
        public event EventHandler FailedLoadingData;
        private int dotCount;

        public LoadingDataDialog()
        {
            this.InitializeComponent();
            this.dotCount = 0;
            this.loadinglbl.Text = LocalResources.LOAD_DATA + " ";
            // The label sizes itself to its text, so the form is the label's width plus 80 pixels.
            this.Width = this.loadinglbl.Width + 80;
            this.StartDotSequence();
        }

        public void StartDotSequence()
        {
            this.timer = new Timer();
            this.timer.Interval = 600;
            this.timer.Tick += new EventHandler(this.timer_Tick);

            this.failedLoadingTimer = new Timer();
            this.failedLoadingTimer.Interval = 20000;
            this.failedLoadingTimer.Tick += new EventHandler(this.failedLoadingTimer_Tick);

            this.timer.Start();
            this.failedLoadingTimer.Start();

        }

        private void failedLoadingTimer_Tick(object sender, EventArgs e)
        {

            // The timers stop before Close so that neither fires again, and the event is raised
            // only after the form has closed.
            this.Stop();
            this.Close();
            if(this.FailedLoadingData != null)
                this.FailedLoadingData(this, new System.EventArgs());
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (MainApp.Instance.clientData.CheckInitilized())
            {
                this.Stop();
                this.Close();
            }
            // The label gains one, two and then three dots, and the fourth tick resets it to the
            // bare text, so one cycle takes 4 x 600 ms = 2.4 s.
            if (this.dotCount == 3)
            { 
                this.loadinglbl.Text = LocalResources.LOAD_DATA + " ";
                this.dotCount = 0;
                return;
            }
            this.loadinglbl.Text = this.loadinglbl.Text + ".";
            this.dotCount++;
        }

        private void Stop()
        {
            this.failedLoadingTimer.Stop();
            this.timer.Stop();
        }

        private void LoadingDataDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.Stop();
        }
    }
}
