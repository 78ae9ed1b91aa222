/*
 * Runs the server's WPF main window. It reads the port, application id and notification setting
 * from app settings, starts HandleConnections on the shared clientList and shows every Client in
 * that list by machine name. A background thread checks the ComputerListInfo flags once a second
 * and queues list refreshes, status refreshes and notification reads onto the UI thread. Picking a
 * client fills the status panel from its cached Client record, while the Status button asks the
 * client's WakeServer for fresh session state. The context-menu items send wake requests, but only
 * for a sleeping client whose wake state is available. NotificationSession and NotificationList
 * set the serialized shape of sessions.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaltaLin.Common;

namespace DaltaLin.AppServer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const String CRLF = "\r\n";

        /// <summary>
        /// Logger keyed on MainWindow's type, found through reflection when the class is first
        /// initialized.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static and shared with HandleConnections, which fills it from its own threads while the
        /// UI thread enumerates it here; both sides take LockHolder.Lock around each use.
        /// </summary>
        private static LinkedList<Client> clientList = new LinkedList<Client>();
        /// <summary>
        /// Application id from the AppId setting. It is sent with targeted and relayed wake
        /// requests and handed to each Computer window, while generic wake requests send Guid.Empty
        /// instead.
        /// </summary>
        private static Guid appId;
        /// <summary>
        /// Network side of the window: started in the constructor with the shared clientList and
        /// stopped in OnClosing.
        /// </summary>
        private HandleConnections hc;
        /// <summary>
        /// Polling thread running timerRefreshComputerList until OnClosing aborts it.
        /// </summary>
        Thread refreshThread;
        private bool bUseNotification;
        /// <summary>
        /// Parameterless callback type used to queue UI work on the window's Dispatcher from the
        /// polling thread.
        /// </summary>
        public delegate void GUIUpdateDelegate();

        public MainWindow()
        {
            InitializeComponent();


            // ServerPort is stored before startConnections runs, and the listening message below
            // echoes it.
            ConnectionInfo.ServerPort = System.Configuration.ConfigurationManager.AppSettings["ServerPort"];
            // new Guid throws when AppId is missing or malformed, so a bad setting stops the
            // window from being built.
            appId = new Guid(System.Configuration.ConfigurationManager.AppSettings["AppId"]);

            String notif = System.Configuration.ConfigurationManager.AppSettings["Notifications"];

            // The comparison is ordinal and case-sensitive, so "True" or a missing key leaves
            // notifications off.
            if (notif == "true")
            {
                bUseNotification = true;
            }

            hc = new HandleConnections(bUseNotification);

            // startConnections gets the same list object the UI enumerates, so clients it adds
            // show up the next time RefreshComputerList runs. Its boolean result only chooses
            // which message is shown.
            if (hc.startConnections(clientList))
            {
                Message_Txt.AppendText("Server listening at " + ConnectionInfo.ServerIP + ":" + ConnectionInfo.ServerPort + "\r\n");
            }
            else
            {
                Message_Txt.AppendText("Cannot establish network connection\r\n");
            }

            // Status and Delete stay disabled until there is a selection, and the wake buttons
            // stay disabled until a status shows the client is wakeable.
            Status_Btn.IsEnabled = false;
            Delete_Btn.IsEnabled = false;
            Generic_Wake_Btn.IsEnabled = false;
            Target_Wake_Btn.IsEnabled = false;

            // Started after the controls and connections are set up, since the callbacks it queues
            // touch those controls.
            refreshThread = new Thread(timerRefreshComputerList);
            refreshThread.Start();
        }

        /// <summary>
        /// Runs on refreshThread and never touches controls directly. Each pass checks three flags,
        /// queues the matching UI method through Dispatcher.BeginInvoke and resets the flag.
        /// BeginInvoke returns without waiting, so the flag is reset before the queued method runs.
        /// The loop has no exit; it ends only when OnClosing aborts the thread.
        /// </summary>
        private void timerRefreshComputerList()
        {
            while (true)
            {

                // One-second poll, so a flag change reaches the UI up to about a second later.
                Thread.Sleep(1000);
                if (ComputerListInfo.Updated)
                {
                    GUIUpdateDelegate gd = new GUIUpdateDelegate(UpdateComputerList);
                    this.Dispatcher.BeginInvoke(gd, new object[] { });
                    ComputerListInfo.Updated = false;
                }

                // SessionUpdated refreshes only the status panel and leaves the list and its
                // selection as they are.
                if (ComputerListInfo.SessionUpdated)
                {
                    GUIUpdateDelegate gd = new GUIUpdateDelegate(UpdateStatus);
                    this.Dispatcher.BeginInvoke(gd, new object[] { });
                    ComputerListInfo.SessionUpdated = false;
                }

                // NotificationReceived leads to ReadUpdates, which reads and acknowledges updates
                // for the selected client only.
                if (ComputerListInfo.NotificationReceived)
                {
                    GUIUpdateDelegate gd = new GUIUpdateDelegate(ReadUpdates);
                    this.Dispatcher.BeginInvoke(gd, new object[] { });
                    ComputerListInfo.NotificationReceived = false;
                }
            }
        }

        /// <summary>
        /// Dispatcher target for the Updated flag; it rebuilds the whole list rather than patching
        /// entries.
        /// </summary>
        void UpdateComputerList()
        {
            RefreshComputerList();
        }

        /// <summary>
        /// Dispatcher target for SessionUpdated. It refreshes the panel only when the selected name
        /// still matches a client in the list, so a selection whose client is gone leaves the panel
        /// alone.
        /// </summary>
        void UpdateStatus()
        {
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        // UpdateUIStatus searches the list again and takes LockHolder.Lock a
                        // second time on the same thread, which a C# lock allows.
                        UpdateUIStatus();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the list control from clientList and then selects the first entry. Status and
        /// Delete are disabled while the items are rebuilt.
        /// </summary>
        void RefreshComputerList()
        {
            if (ComputerList.HasItems)
            {
                ComputerList.Items.Clear();
            }

            Status_Btn.IsEnabled = false;
            Delete_Btn.IsEnabled = false;

            lock (LockHolder.Lock)
            foreach (Client item in clientList)
            {
                // Only the machine name string goes into the control, so every handler maps the
                // selection back to a Client by comparing names.
                ComputerList.Items.Add(item.machineName);
            }
            ComputerList.SelectedIndex = 0;
        }

        /// <summary>
        /// Blanks the status panel and disables both wake buttons. Passing false keeps the session
        /// id on screen, which the wake handlers rely on after a successful request.
        /// </summary>
        private void ClearStatus(Boolean clearSessionId)
        {
            Generic_Wake_Btn.IsEnabled = false;
            Target_Wake_Btn.IsEnabled = false;
            if (clearSessionId == true)
            { 
                this.SessionId_Txt.Text = null;
            }
            this.Status_Txt.Text = null;
            this.Extended_Status_Txt.Text = null;
            this.KeepAlive_Period_Txt.Text = null;
            this.Last_KA_Received_Txt.Text = null;
            this.Last_Change_Txt.Text = null;
            this.Wakeable_In_Txt.Text = null;
        }

        /// <summary>
        /// Starts from a fully cleared panel, enables Status and Delete for a real selection, then
        /// shows that client's cached values through UpdateUIStatus without any network call.
        /// </summary>
        private void ComputerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClearStatus(true);
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                Status_Btn.IsEnabled = true;
                Delete_Btn.IsEnabled = true;

                String selectedItem = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        UpdateUIStatus();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the connections first, then aborts the polling thread. That thread is a foreground
        /// thread by default, so its endless loop would otherwise keep the process alive.
        /// </summary>
        private void OnClosing(object sender, System.EventArgs e)
        {
            if (this.hc != null)
            {
                this.hc.stopConnections();
            }

            if (this.refreshThread != null)
            { this.refreshThread.Abort(); }
        }

        /// <summary>
        /// Lets the wake menu open only when the status box reads WAKEABLE, the display text for a
        /// SLEEPING client; every other case sets Handled so the menu stays shut. Because this test
        /// compares displayed text, any change to the WAKEABLE wording in UpdateUIStatus or
        /// Status_Btn_Click must be matched here.
        /// </summary>
        private void ComputerList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            //Do not display the Wake options if the Status is not WAKEABLE
            if (this.ComputerList.HasItems)
            {
                if (this.ComputerList.SelectedItem != null)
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

        /// <summary>
        /// Fills the panel from the cached Client fields of the selected machine. It matches by
        /// machine name and stops at the first match, so clients sharing a name always show the
        /// first one.
        /// </summary>
        private void UpdateUIStatus()
        {
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        //Update the UI for this client
                        
                        SessionId_Txt.Text = item.SessionId.ToString();
                        String status = item.Status;

                        // Status names are reworded for display: UNKNOWN becomes NOT WAKEABLE and
                        // SLEEPING becomes WAKEABLE, while other names show unchanged.
                        if (status == Constants.Status.UNKNOWN.ToString())
                        { status = "NOT WAKEABLE"; }

                        if (status == Constants.Status.SLEEPING.ToString())
                        { status = "WAKEABLE"; }

                        Status_Txt.Text = status;
                        Extended_Status_Txt.Text = item.ExtendedStatus;
                        KeepAlive_Period_Txt.Text = item.KAPeriod.ToString();
                        Last_KA_Received_Txt.Text = item.LastKAReceived;
                        Last_Change_Txt.Text = item.LastStateChange;
                        Wakeable_In_Txt.Text = item.WakeableIn.ToString();

                        // Tests the raw item.Status, not the reworded text. Only a WakeableIn of
                        // -1 enables both wake buttons; a value such as 30 disables them and tells
                        // the user to wait 30 seconds. A client that is not sleeping leaves the
                        // buttons unchanged; the selection handler has already disabled them
                        // through ClearStatus.
                        if (item.Status == Constants.Status.SLEEPING.ToString())
                        {
                            if (item.WakeableIn == -1)
                            {
                                Generic_Wake_Btn.IsEnabled = true;
                                Target_Wake_Btn.IsEnabled = true;
                            }
                            else
                            
                            {
                                Generic_Wake_Btn.IsEnabled = false;
                                Target_Wake_Btn.IsEnabled = false;
                              
                                String MessageString = "machine cannot be woken for: " + item.WakeableIn.ToString() + " seconds\r\nPlease wait that time and click Status Button again";
                                MessageBox.Show(MessageString, "Status Request");
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike UpdateUIStatus, this fetches live state from the client's WakeServer and shows it
        /// in place of the cached fields. The result is written only to the controls and is not
        /// stored back into the Client.
        /// </summary>
        private void Status_Btn_Click(object sender, RoutedEventArgs e)
        {
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        //Update the UI for this client
                        Mouse.OverrideCursor = Cursors.Wait;
                        WakeServer ws = new WakeServer(item.WakeURI);
                       

                        // An empty session id leaves nothing to query. The cursor is restored and
                        // the wake buttons disabled before returning, because the reset at the end
                        // of the normal path is skipped.
                        if (item.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is invalid\r\n");
                            MessageBox.Show("SessionID is invalid", "Status Request");
                            Mouse.OverrideCursor = null;
                            Generic_Wake_Btn.IsEnabled = false;
                            Target_Wake_Btn.IsEnabled = false;
                            return;
                        }

                        // A null result means the request failed, and the else branch then shows
                        // ReturnInfo.Result as the reason.
                        WakeRequestSession retSession = ws.GetSessionState(item.SessionId);

                        if (retSession != null)
                        {
                            SessionId_Txt.Text = retSession.SessionId;
                            // The session carries Status as an integer, which is turned into its
                            // Constants.Status name. An integer with no named member gives null
                            // and leaves the status box empty.
                            String status = Enum.GetName(typeof(Constants.Status), retSession.Status);

                            //Change NOT WAKEABLE and WAKEABLE wording for user readibility
                            if (status == Constants.Status.UNKNOWN.ToString())
                            { status = "NOT WAKEABLE"; }

                            if (status == Constants.Status.SLEEPING.ToString())
                            { status = "WAKEABLE"; }

                            Status_Txt.Text = status;
                            Extended_Status_Txt.Text = retSession.ExtendedStatus;

                            KeepAlive_Period_Txt.Text = retSession.KAPeriod.ToString();
                            Last_KA_Received_Txt.Text = retSession.LastKAReceived;
                            Last_Change_Txt.Text = retSession.LastStateChange;
                                    
                            Wakeable_In_Txt.Text = retSession.WakeableIn.ToString();

                            // Same wake rule as UpdateUIStatus, except that here a state other
                            // than sleeping explicitly disables the wake buttons.
                            if (retSession.Status == (int)Constants.Status.SLEEPING)
                            {
                                if (retSession.WakeableIn == -1)
                                {
                                    Generic_Wake_Btn.IsEnabled = true;
                                    Target_Wake_Btn.IsEnabled = true;
                                }
                                else
                                {
                                    Generic_Wake_Btn.IsEnabled = false;
                                    Target_Wake_Btn.IsEnabled = false;
                                    String MessageString = "machine cannot be woken for: " + retSession.WakeableIn.ToString() + " seconds\r\nPlease wait that time and click Status Button again";
                                    MessageBox.Show(MessageString, "Status Request");
                                }
                                }
                            else
                            {
                                Generic_Wake_Btn.IsEnabled = false;
                                Target_Wake_Btn.IsEnabled = false;
                            }
                        }
                        else
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                            MessageBox.Show(ReturnInfo.Result, "Status Request");
                        }
                        // Restores the cursor on both the success and the failure path once the
                        // client is found.
                        Mouse.OverrideCursor = null;
                        break;
                    }
                }
            }
        }

        /* Issue Regular Wake Request menu item*/
        private void ComputerList_Generic_Click(object sender, RoutedEventArgs e)
        {
            // Generic wake request. After the session and AVAILABLE checks shared by all three
            // wake handlers, it calls WakeWithMessage with Guid.Empty and an empty message, where
            // the target and relayed variants pass appId.
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();
                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        if (item.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid\r\n");
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                        }
                        else
                        {
                            // WakeState must be exactly "AVAILABLE". It is separate from Status,
                            // so the menu can open for a WAKEABLE client whose WakeState still
                            // blocks the request.
                            if (item.WakeState != "AVAILABLE")
                            {
                                Message_Txt.ScrollToEnd();
                                Message_Txt.AppendText("WakeStatus is not AVAILABLE\r\n");
                                MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            }
                            else
                            {
                                WakeServer wakeServer = new WakeServer(item.WakeURI);

                                // On success the result is framed by dashes in the log box and the
                                // panel is cleared except for the session id. That also disables
                                // the wake buttons, and the empty status box keeps the context
                                // menu shut until a new status shows WAKEABLE.
                                if (wakeServer.WakeWithMessage(item.SessionId, Guid.Empty, ""))
                                {
                                    Message_Txt.ScrollToEnd();
                                    Message_Txt.AppendText("------\r\n");
                                    Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                                    Message_Txt.AppendText("------\r\n");
                                    ClearStatus(false);
                                }
                                else
                                {
                                    Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                                    MessageBox.Show(ReturnInfo.Result, "Wake Request");
                                }
                            }
                        }
                        break;
                    }
                }
            }

        }

        /* Issue Target Wake Request menu item*/
        private void ComputerList_TW_Click(object sender, RoutedEventArgs e)
        {
            // Target wake request: the same as the generic handler except that appId is passed in
            // place of Guid.Empty.
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        if (item.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid\r\n");
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                        }
                        else
                        {
                            if (item.WakeState != "AVAILABLE")
                            {
                                Message_Txt.ScrollToEnd();
                                Message_Txt.AppendText("WakeStatus is not AVAILABLE\r\n");
                                MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            }
                            else
                            {
                                WakeServer wakeServer = new WakeServer(item.WakeURI);

                                if (wakeServer.WakeWithMessage(item.SessionId, appId, ""))
                                {
                                    Message_Txt.ScrollToEnd();
                                    Message_Txt.AppendText("------\r\n");
                                    Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                                    Message_Txt.AppendText("------\r\n");
                                    ClearStatus(false);
                                }
                                else
                                {
                                    Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                                    MessageBox.Show(ReturnInfo.Result, "Wake Request");
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        /* Issue Relayed Wake Request menu item*/
        private void ComputerList_RW_Click(object sender, RoutedEventArgs e)
        {
            // Relayed wake request: the same as the target handler but with the message "rw".
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();
                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        if (item.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid\r\n");
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                        }
                        else
                        {
                            if (item.WakeState != "AVAILABLE")
                            {
                                Message_Txt.ScrollToEnd();
                                Message_Txt.AppendText("WakeStatus is not AVAILABLE\r\n");
                                MessageBox.Show("WakeStatus is not AVAILABLE", "Wake Request");
                            }
                            else
                            {
                                WakeServer wakeServer = new WakeServer(item.WakeURI);

                                if (wakeServer.WakeWithMessage(item.SessionId, appId, "rw"))
                                {
                                    Message_Txt.ScrollToEnd();
                                    Message_Txt.AppendText("------\r\n");
                                    Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                                    Message_Txt.AppendText("------\r\n");
                                    ClearStatus(false);
                                }
                                else
                                {
                                    Message_Txt.AppendText(ReturnInfo.Result + "\r\n");
                                    MessageBox.Show(ReturnInfo.Result, "Wake Request");
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new Computer window for the selected client on each double-click, passing the
        /// Client object from the shared list and appId. Show is modeless, so several such windows
        /// can be open at once.
        /// </summary>
        private void Computer_List_Dblclk(object sender, MouseButtonEventArgs e)
        {
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();
                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        new Computer(item, appId).Show();
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Dispatcher target for NotificationReceived. The banner is always logged, but updates are
        /// read only when a client is selected and has a session; with no selection nothing else
        /// happens.
        /// </summary>
        public void ReadUpdates()
        {
            Message_Txt.ScrollToEnd();
            Message_Txt.AppendText("------\r\n");
            Message_Txt.AppendText("Notification Received\r\n");
            Message_Txt.AppendText("------\r\n");

            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();

                lock (LockHolder.Lock)
                foreach (Client item in clientList)
                {
                    if (item.machineName == selectedItem)
                    {
                        if (item.SessionId == Guid.Empty)
                        {
                            Message_Txt.ScrollToEnd();
                            Message_Txt.AppendText("SessionID is not valid\r\n");
                            MessageBox.Show("SessionID is not valid", "Wake Request");
                        }
                        else
                        {
                            WakeServer ws = new WakeServer(item.WakeURI);

                            // ReadUpdates is given the shared list while LockHolder.Lock is held.
                            // Only a true result leads to the acknowledgement and to a panel
                            // refresh from the cached Client fields, so an acknowledgement always
                            // follows a successful read.
                            if (ws.ReadUpdates(clientList) == true)
                            {
                                ws.AcknowledgeUpdates();
                                UpdateUIStatus();
                            }
                        }
                        break;
                    }
                }
            }
            
        }

        /// <summary>
        /// Removes the selected client from the shared list and rebuilds the displayed list from
        /// what remains.
        /// </summary>
        private void Delete_Btn_Click(object sender, RoutedEventArgs e)
        {
            if (this.ComputerList.HasItems && this.ComputerList.SelectedItem != null)
            {
                String selectedItem = ComputerList.SelectedItem.ToString();

                if (clientList.Count > 0)
                {
                    lock (LockHolder.Lock)
                    foreach (Client item in clientList)
                    {
                        if (item.machineName == selectedItem)
                        {
                            // Removing inside foreach works here only because break follows before
                            // the enumerator advances. RefreshComputerList enumerates the changed
                            // list from scratch and takes the lock this thread already holds.
                            clientList.Remove(item);
                            RefreshComputerList();
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Serialized shape of a session: the contract is named Session and uses an empty namespace.
    /// </summary>
    [DataContract(Name = "Session", Namespace = "")]
    public class NotificationSession : WakeRequestSession
    {
        /// <summary>
        /// Left out of serialization, so a deserialized instance has this null until it is set.
        /// </summary>
        [IgnoreDataMember]
        public String TrustedServiceId { get; set; }

        public NotificationSession()
        {

        }


        /// <summary>
        /// Protected, so outside code builds instances through FromSession, which accepts a null
        /// session.
        /// </summary>
        protected NotificationSession(Session session, string trustedServiceId)
            : base(session)
        {
            TrustedServiceId = trustedServiceId;
        }

        /// <summary>
        /// Copy constructor: base(copyFrom) copies the inherited part, and TrustedServiceId is
        /// copied here.
        /// </summary>
        public NotificationSession(NotificationSession copyFrom)
            : base(copyFrom)
        {
            TrustedServiceId = copyFrom.TrustedServiceId;
        }

        /// <summary>
        /// Factory that accepts null: a null session gives null instead of an exception.
        /// </summary>
        public static NotificationSession FromSession(Session session, string trustedServiceId)
        {
            if (session == null)
                return null;

            return new NotificationSession(session, trustedServiceId);
        }

    }

    /// <summary>
    /// Collection contract named Sessions with an empty namespace, holding NotificationSession
    /// entries.
    /// </summary>
    [CollectionDataContract(Namespace = "", Name = "Sessions")]
    public class NotificationList : List<NotificationSession>
    {
        public NotificationList()
        {

        }

        /// <summary>
        /// Copies the given sequence into the new list; the source sequence itself is not kept.
        /// </summary>
        public NotificationList(IEnumerable<NotificationSession> list)
            : base(list)
        {

        }

    }

}
