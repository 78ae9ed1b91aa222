/*
 * A window for one computer's wake session. It builds a WakeServer from the packet's WakeURI, then
 * shows the session state once at construction and again on each Refresh click. Status numbers
 * become enum names, with UNKNOWN shown as NOT WAKEABLE and SLEEPING as WAKEABLE. Each wake button
 * calls WakeWithMessage with a different app id and message pair. Only failures open a box with
 * ReturnInfo.Result, a static string that any WakeServer call may have overwritten.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DaltaLin.Common;

namespace DaltaLin.AppServer
{
    /// <summary>
    /// Interaction logic for Computer.xaml
    /// </summary>
    public partial class Computer : Window
    {
        Common.Packet computer = null;
        Guid appId = Guid.Empty;
        WakeServer wakeServer = null;

        public Computer(DaltaLin.Common.Packet computer, Guid appId)
        {
            InitializeComponent();
            this.computer = computer;
            this.appId = appId;
            // The API key and secret are read from app settings here, once per window.
            this.wakeServer = new WakeServer(computer.WakeURI);
            this.DisplaySession();
        }

        private void DisplaySession()
        {
            string status = null;
            // GetSessionState returns null on any failure, so this early return leaves every text
            // box showing its previous content, or blank on first display.
            WakeRequestSession session = wakeServer.GetSessionState(computer.SessionId);
            if (session == null)
                return;

            SessionId_Txt.Text = session.SessionId;
            // Enum.GetName gives null for a number outside Status; neither relabel below then
            // matches.
            status = Enum.GetName(typeof(Common.Constants.Status), session.Status);
            if (status == Common.Constants.Status.UNKNOWN.ToString()) status = "NOT WAKEABLE";
            if (status == Common.Constants.Status.SLEEPING.ToString()) status = "WAKEABLE";
            Status_Txt.Text = status;

            Extended_Status_Txt.Text = session.ExtendedStatus;
            KeepAlive_Period_Txt.Text = session.KAPeriod.ToString();
            Last_KA_Received_Txt.Text = session.LastKAReceived;
            Last_Change_Txt.Text = session.LastStateChange;
            Wakeable_In_Txt.Text = session.WakeableIn.ToString();
        }

        private void Refresh_Status_Click(object sender, RoutedEventArgs e)
        {
            this.DisplaySession();
        }
        
        private void Generic_Wake_Click(object sender, RoutedEventArgs e)
        {
            // Guid.Empty as the app id makes this a generic wake, with an empty message.
            if (!wakeServer.WakeWithMessage(computer.SessionId, Guid.Empty, ""))
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
        }

        private void Targeted_Wake_Click(object sender, RoutedEventArgs e)
        {
            if (!wakeServer.WakeWithMessage(computer.SessionId, appId, ""))
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
        }

        private void RW_Targeted_Wake_Click(object sender, RoutedEventArgs e)
        {
            // "rw" is sent base64-encoded inside the request body, so the server receives "cnc=".
            if (!wakeServer.WakeWithMessage(computer.SessionId, appId, "rw")) 
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
        }

        private void RWAV_Targeted_Wake_Click(object sender, RoutedEventArgs e)
        {
            // Same targeted wake as above, but with the "rwav" message.
            if (!wakeServer.WakeWithMessage(computer.SessionId, appId, "rwav")) 
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
        }
    }
}
