/*
 * Shows one computer's wake-request session in a window and sends wake requests for it. The
 * constructor stores the packet and application id, builds a WakeServer from the packet's WakeURI
 * and fills the fields at once, and Refresh repeats that fetch. The four wake buttons differ only
 * in the application id (empty for the generic wake) and the message they pass to WakeWithMessage.
 * Every failure is reported from the shared ReturnInfo.Result text.
 */
using System;
using System.Windows;

namespace DaltaLin.AppServer
{
    /// <summary>
    /// Interaction logic for Computer.xaml
    /// </summary>
    public partial class Computer : Window
    {
        Common.Packet computer;
        Guid appId = Guid.Empty;

        WakeServer wakeServer;

        //Wake Request
        public Computer(Common.Packet computer, Guid appId)
        {
            InitializeComponent();
            this.computer = computer;
            this.appId = appId;
            wakeServer = new WakeServer(computer.WakeURI);
            DisplaySession();
        }

        void DisplaySession()
        {
            string status;
            // A null session means the fetch failed, so the fields keep their previous values and
            // the text last stored in ReturnInfo.Result is shown.
            WakeRequestSession session = wakeServer.GetSessionState(computer.SessionId);
            if (session == null)
            {
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
                return;
            }
            SessionId_Txt.Text = session.SessionId;
            // Maps the numeric status to its enum name, so a Status equal to SLEEPING's value
            // shows WAKEABLE, and a number with no enum member gives null and blanks the box.
            status = Enum.GetName(typeof(Common.Constants.Status), session.Status);
            if (status == "UNKNOWN")
                status = "NOT WAKEABLE";
            if (status == "SLEEPING")
                status = "WAKEABLE";
            Status_Txt.Text = status;
            Extended_Status_Txt.Text = session.ExtendedStatus;
            KeepAlive_Period_Txt.Text = session.KAPeriod.ToString();
            Last_KA_Received_Txt.Text = session.LastKAReceived;
            Last_Change_Txt.Text = session.LastStateChange;
            LastWakePacket_Txt.Text = session.LastWakeAttempt;
            Wakeable_In_Txt.Text = session.WakeableIn.ToString();
        }

        private void Refresh_Status_Click(object sender, RoutedEventArgs e)
        {
            DisplaySession();
        }

        private void Generic_Wake_Click(object sender, RoutedEventArgs e)
        {
            
            // Guid.Empty as the application id makes WakeWithMessage report a generic wake rather
            // than a targeted one.
            if (!wakeServer.WakeWithMessage(computer.SessionId, Guid.Empty,""))
            {
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
            }
        }

        private void Targeted_Wake_Click(object sender, RoutedEventArgs e)
        {
            if (!wakeServer.WakeWithMessage(computer.SessionId, appId, ""))
            {
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
            }
        }

        private void RW_Targeted_Wake_Click(object sender, RoutedEventArgs e)
        {
            if (!wakeServer.WakeWithMessage(computer.SessionId, appId, "rw"))
            {
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
            }
        }

        private void RWAV_Targeted_Wake_Click(object sender, RoutedEventArgs e)
        {
            if (!wakeServer.WakeWithMessage(computer.SessionId, appId, "rwav"))
            {
                MessageBox.Show(ReturnInfo.Result, "Wake Request");
            }
        }

    }
}
