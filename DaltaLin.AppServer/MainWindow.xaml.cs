/*
 * Shows the machines found on the network in a list and lets the operator query each one's session
 * state and send wake requests to it. The constructor reads the port and application id from
 * config and passes the shared static computerList to HandleConnections. It then starts a thread
 * that checks two ComputerListInfo flags every two seconds and queues list or status redraws onto
 * the window's Dispatcher. Every walk over computerList holds LockHolder.Lock. The Status button
 * asks WakeServer for the session state and enables the wake buttons only for a SLEEPING machine
 * whose WakeableIn is -1. The four wake handlers differ only in the application id and message
 * string they pass to WakeWithMessage, and each reads its outcome text from ReturnInfo.Result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Sockets;
using System.Threading;
using System.Configuration;
using System.Reflection;

using log4net;
using DaltaLin.Common;

namespace DaltaLin.AppServer
{    
    public partial class MainWindow : Window
    {
        // Low level logging
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        // list of computers found
        private static LinkedList<Packet> computerList = new LinkedList<Packet>();

        /// <summary>
        /// Line terminator appended to every message written to Message_Txt, so each entry starts
        /// on its own line.
        /// </summary>
        public const string CRLF = "\r\n";

        /// <summary>
        /// Static and set in the constructor; TW, RW and RWAV pass it to WakeWithMessage, while the
        /// generic wake passes Guid.Empty in its place.
        /// </summary>
        private static Guid appId;     // unique id of this application

        /// <summary>
        /// Runs timerRefreshComputerList for the life of the window; OnClosing aborts it.
        /// </summary>
        private Thread refreshThread;

        /// <summary>
        /// Parameterless signature that lets UpdateComputerList and UpdateStatus be queued on the
        /// Dispatcher from the refresh thread.
        /// </summary>
        public delegate void GUIUpdateDelegate();

        /// <summary>
        /// Kept in a field so OnClosing can call stopConnections on the same instance that was
        /// started.
        /// </summary>
        private HandleConnections hc;
        
        public MainWindow()
        {
            // Must run first, because the code below writes to Message_Txt and the buttons, which
            // exist only once the XAML is loaded.
            InitializeComponent();

            // assign from config
            ConnectionInfo.ServerPort = System.Configuration.ConfigurationManager.AppSettings["ServerPort"];
            // The Guid string constructor throws if the AppId setting is missing or badly formed,
            // so a bad config stops the window from being built.
            appId = new Guid(ConfigurationManager.AppSettings["AppId"]);
            
            hc = new HandleConnections();
            // establish a network connection
            if (!hc.startConnections(computerList))
            {
                Message_Txt.AppendText("Cannot establish network connection" + CRLF);
            }
            else
            {
                Message_Txt.AppendText("Server listening at " + ConnectionInfo.ServerIP + ":"
                                                              + ConnectionInfo.ServerPort + CRLF);
            }
            
            // Status stays disabled until a selected machine has a non-empty SessionId (see
            // UpdateStatus and ComputerList_SelectionChanged).
            Status_Btn.IsEnabled = false;
            
            // Wake buttons open only after a Status query reports SLEEPING with WakeableIn of -1.
            Generic_Wake_Btn.IsEnabled = false;
            Target_Wake_Btn.IsEnabled = false;

            // Create a new thread to call the timerRefreshComputerList method
            this.refreshThread = new System.Threading.Thread(timerRefreshComputerList);
            // Started after the controls are set up, because the thread queues work onto this
            // window's Dispatcher.
            this.refreshThread.Start(); // Start the thread            
        }
        
        // add a computer to the ListBox
        public void AddComputerToList(string machineName)
        {
            // Touches a WPF control, so a caller on another thread must marshal onto the
            // Dispatcher first.
            ComputerList.Items.Add(machineName);
        }

        /// <summary>
        /// Runs on refreshThread, not the UI thread, so it cannot touch controls itself; it queues
        /// the redraw with BeginInvoke and returns to the loop. A flag set during the two-second
        /// sleep is acted on at the next wake-up, so the list can lag the network by up to about
        /// two seconds.
        /// </summary>
        private void timerRefreshComputerList()
        {
            while (true)
            {
                Thread.Sleep(2000);
                if (ComputerListInfo.Updated == true)
                {
                    GUIUpdateDelegate d = new GUIUpdateDelegate(UpdateComputerList);
                    this.Dispatcher.BeginInvoke(d);
                    // Cleared after the redraw is queued. BeginInvoke does not wait, so the flag
                    // is reset before RefreshComputerList has actually run.
                    ComputerListInfo.Updated = false;
                }
                // A session change redraws only the selected machine's SessionId and Status
                // button, not the whole list.
                if (ComputerListInfo.SessionUpdated == true)
                {
                    GUIUpdateDelegate d = new GUIUpdateDelegate(UpdateStatus);
                    this.Dispatcher.BeginInvoke(d);
                    ComputerListInfo.SessionUpdated = false;
                }
            }
        }

        /// <summary>
        /// Wrapper whose signature matches GUIUpdateDelegate so RefreshComputerList can be queued
        /// on the Dispatcher.
        /// </summary>
        private void UpdateComputerList()
        {
            RefreshComputerList();
        }

        private void UpdateStatus()
        {
            // Without a selection there is no machine name to match, so nothing changes.
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();

                // The lock takes the foreach as its single statement, so the whole scan and the
                // control updates inside it run while the lock is held.
                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    // Matched by machine name alone, and the loop does not stop at the first hit;
                    // with two entries of the same name, the last one's SessionId is what is
                    // shown.
                    if (pkt.machineName == machineName)
                    {
                        SessionId_Txt.Text = pkt.SessionId.ToString();
                        // Guid.Empty stands for "no session", and Status_Btn_Click refuses to
                        // query without a session, so the button is disabled for it.
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Status_Btn.IsEnabled = false;
                        }
                        else
                        {
                            Status_Btn.IsEnabled = true;
                        }
                    }
                }
            }
        }

        // cleans the computers list and repopulates with new found machines
        private void RefreshComputerList()
        {
            if (ComputerList.HasItems)
            {
                // Clearing the items drops the selection, which raises
                // ComputerList_SelectionChanged with nothing selected and blanks the status
                // fields.
                ComputerList.Items.Clear();
            }
            
            // Rebuilds the ListBox in list order from computerList while holding the shared lock,
            // so the list cannot change mid-walk.
            lock (LockHolder.Lock)
            foreach (Packet pkt in computerList)
            {
                ComputerList.Items.Add(pkt.machineName);
            }
            // When the list has items, setting SelectedIndex to 0 just below raises
            // ComputerList_SelectionChanged. That handler sets Status_Btn again from the first
            // machine's SessionId, so this enable can be overridden at once.
            Status_Btn.IsEnabled = true;

            ComputerList.SelectedIndex = 0;
        }

        /// <summary>
        /// Passing false keeps the SessionId on screen after a successful wake, while blanking
        /// everything from the last Status query. Both wake buttons are disabled, so another Status
        /// click is needed before the next wake.
        /// </summary>
        private void ClearStatus(bool clearSessionId)
        {
            Generic_Wake_Btn.IsEnabled = false;
            Target_Wake_Btn.IsEnabled = false;

            if (clearSessionId == true)
            {
                SessionId_Txt.Text = null;
            }
            Status_Txt.Text = null;
            Extended_Status_Txt.Text = null;
            KeepAlive_Period_Txt.Text = null;
            Last_KA_Received_Txt.Text = null;
            Last_Change_Txt.Text = null;
            LastWakePacket_Txt.Text = null;
            Wakeable_In_Txt.Text = null;
        }

        /// <summary>
        /// Each new selection first wipes the previous machine's details, then shows only the new
        /// machine's SessionId; the other fields stay empty until Status is clicked.
        /// </summary>
        private void ComputerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClearStatus(true);
            
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                        SessionId_Txt.Text = pkt.SessionId.ToString();
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Status_Btn.IsEnabled = false;
                        }
                        else
                        {
                            Status_Btn.IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the network handler first and then aborts the refresh thread, so no further
        /// redraws are queued onto a closing window.
        /// </summary>
        private void OnClosing(object sender, EventArgs e)
        {
            if (hc != null)
            {
                hc.stopConnections();
            }

            if (this.refreshThread != null)
            {
                this.refreshThread.Abort();
            }
        }

        /// <summary>
        /// Setting e.Handled to true stops the context menu from opening. It opens only when a
        /// machine is selected and Status_Txt holds "WAKEABLE", which Status_Btn_Click writes for a
        /// SLEEPING machine.
        /// </summary>
        private void ComputerList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (ComputerList.HasItems)
            {
                if (ComputerList.SelectedItem != null)
                {
                    if (Status_Txt.Text == "WAKEABLE")
                    {
                        e.Handled = false;
                    }
                    else
                    {
                        e.Handled = true;
                    }
                }
                else
                {
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
            }                
        }

        // status of a computer in the list
        private void Status_Btn_Click(object sender, RoutedEventArgs e)
        {
            // Shows the wait cursor for the query. Both exit paths reset it: the invalid-session
            // return and the end of the match.
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();
                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;

                        // A new WakeServer is built for each request from the packet's own
                        // WakeURI, so each machine can be reached at its own address.
                        WakeServer ws = new WakeServer(pkt.WakeURI);
                        
                        // Returning here is fine inside the lock, because the lock statement
                        // releases LockHolder.Lock on any exit from its block.
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is invalid" + CRLF);
                            MessageBox.Show("SessionID is invalid", "Status Request");
                            Mouse.OverrideCursor = null; 
                            Generic_Wake_Btn.IsEnabled = false;
                            Target_Wake_Btn.IsEnabled = false;
                            return;
                        }
                                                
                        // A null result counts as failure, and the reason is then read from
                        // ReturnInfo.Result in the else branch below.
                        WakeRequestSession wrs = ws.GetSessionState(pkt.SessionId);
                        if (wrs != null)
                        {
                            SessionId_Txt.Text = wrs.SessionId;                
                            // Enum.GetName returns null for a number that is not a defined Status
                            // member, and in that case Status_Txt is left empty.
                            String statusInName = Enum.GetName(typeof(Constants.Status), wrs.Status); 
                            // UNKNOWN is shown as "NOT WAKEABLE".
                            if (statusInName == "UNKNOWN") 
                            {
                                statusInName = "NOT WAKEABLE"; // it is not known 
                            }

                            // SLEEPING is shown as "WAKEABLE". The context menu opens only on that
                            // exact text, so changing these labels changes when the menu is
                            // offered.
                            if (statusInName == "SLEEPING") 
                            {
                                statusInName = "WAKEABLE"; 
                            }

                            Status_Txt.Text = statusInName; 
                            Extended_Status_Txt.Text = wrs.ExtendedStatus;
                            KeepAlive_Period_Txt.Text = wrs.KAPeriod.ToString();
                            Last_KA_Received_Txt.Text = wrs.LastKAReceived;
                            Last_Change_Txt.Text = wrs.LastStateChange;
                            LastWakePacket_Txt.Text = wrs.LastWakeAttempt;
                            Wakeable_In_Txt.Text = wrs.WakeableIn.ToString();

                            // The wake buttons are enabled only for status SLEEPING with WakeableIn
                            // equal to -1. Any other WakeableIn is shown as a wait; for example,
                            // 30 gives "machine cannot be woken for: 30 seconds".
                            if (wrs.Status == (int)Constants.Status.SLEEPING)
                            {
                                // but if machine is just going for sleeping, wait to wake
                                if (wrs.WakeableIn == -1) 
                                {
                                    Generic_Wake_Btn.IsEnabled = true;
                                    Target_Wake_Btn.IsEnabled = true;
                                }
                                else
                                {
                                    Generic_Wake_Btn.IsEnabled = false;
                                    Target_Wake_Btn.IsEnabled = false;
                                    string s = "machine cannot be woken for: " + wrs.WakeableIn.ToString() + " seconds" + 
                                               "\r\nPlease wait that time and click Status Button again"; 
                                    MessageBox.Show(s, "Status Request"); 
                                }
                            }
                            else
                            {
                                // Any status other than SLEEPING keeps both wake buttons disabled.
                                Generic_Wake_Btn.IsEnabled = false;
                                Target_Wake_Btn.IsEnabled = false;
                            }
                        }
                        else
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            MessageBox.Show(ReturnInfo.Result, "Status Request");
                        }
                        Mouse.OverrideCursor = null; 
                    }
                }                
            }
        }

        /// <summary>
        /// Generic wake passes Guid.Empty instead of appId and an empty message. In all four wake
        /// handlers, a packet that fails a check is skipped with continue after a log line and a
        /// popup, and no WakeServer is created for it.
        /// </summary>
        private void ComputerList_Generic_Click(object sender, RoutedEventArgs e)
        {
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();
                WakeServer ws = null;
                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid" + CRLF);
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                            continue;
                        }
                        
                        // The string comparison is exact and case-sensitive, so any WakeState
                        // other than exactly "AVAILABLE" blocks the wake.
                        if (pkt.WakeState != "AVAILABLE")
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("WakeStatus is not AVAILABLE" + CRLF);
                            MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            continue;
                        }

                        ws = new WakeServer(pkt.WakeURI);
                        // On success, the server's reply is framed by dashed lines in the log.
                        // ClearStatus(false) then keeps the SessionId but wipes the status fields
                        // and disables both wake buttons, because the machine's state has likely
                        // changed.
                        if (ws.WakeWithMessage(pkt.SessionId, Guid.Empty, ""))
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("------" + CRLF);
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            Message_Txt.AppendText("------" + CRLF);
                            ClearStatus(false);
                        }
                        else
                        {
                            // On failure the reason both goes to the log and is shown in a popup.
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            MessageBox.Show(ReturnInfo.Result, "Wake Request");
                        }
                    }
                }
            }

            return;
        }


        /// <summary>
        /// Same checks and flow as the generic wake, but this handler identifies itself by passing
        /// appId, with an empty message.
        /// </summary>
        private void ComputerList_TW_Click(object sender, RoutedEventArgs e)
        {
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();

                WakeServer ws = null;
                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid" + CRLF);
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                            continue;
                        }
                        if (pkt.WakeState != "AVAILABLE")
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("WakeStatus is not AVAILABLE" + CRLF);
                            MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            continue;
                        }

                        ws = new WakeServer(pkt.WakeURI);
                        if (ws.WakeWithMessage(pkt.SessionId, appId, ""))
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("------" + CRLF);
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            Message_Txt.AppendText("------" + CRLF);
                            ClearStatus(false);
                        }
                        else
                        {
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            MessageBox.Show(ReturnInfo.Result, "Wake Request");
                        }

                    }
                }
            }
            return;
        }
        /// <summary>
        /// Same as the TW wake with appId, but the message passed to WakeWithMessage is "rw".
        /// </summary>
        private void ComputerList_RW_Click(object sender, RoutedEventArgs e)
        {
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();

                WakeServer ws = null;
                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid" + CRLF);
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                            continue;
                        }
                        if (pkt.WakeState != "AVAILABLE")
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("WakeStatus is not AVAILABLE" + CRLF);
                            MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            continue;
                        }

                        ws = new WakeServer(pkt.WakeURI); 
                        if (ws.WakeWithMessage(pkt.SessionId, appId, "rw")) 
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("------" + CRLF);
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            Message_Txt.AppendText("------" + CRLF);

                            ClearStatus(false);
                        }
                        else
                        {
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            MessageBox.Show(ReturnInfo.Result, "Wake Request");
                        }
                    }
                }
            }
            return;
        }
        /// <summary>
        /// Same as the TW wake with appId, but the message passed to WakeWithMessage is "rwav".
        /// </summary>
        private void ComputerList_RWAV_Click(object sender, RoutedEventArgs e)
        {
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();

                WakeServer ws = null;
                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                        if (pkt.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid" + CRLF);
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                            continue;
                        }
                        if (pkt.WakeState != "AVAILABLE")
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("WakeStatus is not AVAILABLE" + CRLF);
                            MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            continue;
                        }

                        ws = new WakeServer(pkt.WakeURI);
                        if (ws.WakeWithMessage(pkt.SessionId, appId, "rwav"))
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("------" + CRLF);
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            Message_Txt.AppendText("------" + CRLF);
                            ClearStatus(false);
                        }
                        else
                        {
                            Message_Txt.AppendText(ReturnInfo.Result + CRLF);
                            MessageBox.Show(ReturnInfo.Result, "Wake Request");
                        }
                    }
                }
            }
            return;
        }

        private void Computer_List_Dblclk(object sender, MouseButtonEventArgs e)
        {
            if (ComputerList.HasItems && ComputerList.SelectedItem != null)
            {
                string machineName = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Packet pkt in computerList)
                {
                    if (pkt.machineName == machineName)
                    {
                    }
                }
            }
            return;
        }
    }
}
