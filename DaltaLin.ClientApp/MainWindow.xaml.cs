/*
 * Runs a WPF window that enables a remote-wake session on this machine, shows the session and
 * context data the wake library reports, and, when configured, pushes session changes to a TCP
 * server. The constructor reads the app settings and calls enableWake, which subscribes three
 * callbacks to the Wake object before enabling it. The callbacks copy Wake properties into
 * SessionInfo or ContextInfo, log them, and hand them to the UI through Dispatcher.BeginInvoke as
 * object arrays whose index order the Update methods depend on. Session changes may also send a
 * JSON Packet with the Update action, and closing sends a Delete action for the same host name,
 * each with up to three tries.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Intel.RemoteWake.WakeClientLib;
using DaltaLin.Common;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace DaltaLin.ClientApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appended after each entry in the Messages box; the retry paths also add it to the
        /// message they pass in, so those entries end with an extra blank line.
        /// </summary>
        public const string CRLF= "\r\n";
        /// <summary>
        /// Created and subscribed in enableWake; it stays null if the Wake constructor throws
        /// there.
        /// </summary>
        private Wake wakeObj;
        private string serverIP;
        private string serverPort;
        /// <summary>
        /// True only when the UseServer setting is exactly the lowercase string "true"; "True", any
        /// other value or a missing key turns all server traffic off.
        /// </summary>
        private bool useServer;
        private Guid appId;
        /// <summary>
        /// When false, the status handler sets the busy bit around its server send and clears it
        /// afterwards; when true, that handler leaves the bit alone. Sleep_Btn_Click clears the bit
        /// and resets this field before suspending.
        /// </summary>
        private bool busySet;
        /// <summary>
        /// Set after the first successful Update send and never reset; OnClosing sends its Delete
        /// only when this is true.
        /// </summary>
        private bool serverConnected;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Turn on Display

        /// <summary>
        /// PostMessage queues a message without waiting for it to be handled; with the broadcast
        /// handle it goes to every top-level window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hWnd, UInt32 Msg, UInt32 wParam, Int32 lParam);
        public int HWND_BROADCAST = 0xffff;
        public UInt32 WM_SYSCOMMAND = 0x0112;
        public UInt32 SC_MONITORPOWER = 0xF170;

        /// <summary>
        /// Flag values for SetThreadExecutionState, combined with a bitwise OR as in TurnOnDisplay.
        /// </summary>
        [FlagsAttribute]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint SetThreadExecutionState(EXECUTION_STATE esFlags);
        /// <summary>
        /// Keeps the display required and asks the monitor to power on. ES_CONTINUOUS makes the
        /// display requirement last for this thread until another SetThreadExecutionState call
        /// changes it, and SC_MONITORPOWER broadcast with lParam -1 requests monitor power on.
        /// </summary>
        private void TurnOnDisplay()
        {
            IntPtr broadcastHandle = new IntPtr(HWND_BROADCAST);
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED);
            PostMessage(broadcastHandle, WM_SYSCOMMAND, SC_MONITORPOWER, -1);
        }
        #endregion
        public MainWindow()
        {
            

            serverIP = ConfigurationManager.AppSettings["ServerIP"];
            serverPort = ConfigurationManager.AppSettings["ServerPort"];
            string useServerSetting = ConfigurationManager.AppSettings["UseServer"];
            // new Guid throws on a missing or malformed AppId; this runs before
            // InitializeComponent and outside the try below, so such an error ends construction of
            // the window.
            appId = new Guid(ConfigurationManager.AppSettings["AppId"]);
            log.Info("ServerIP = " + serverIP + ":" + serverPort);
            log.Info("UseServer = " + useServerSetting);
            log.Info("AppId = " + appId);

            if (useServerSetting == "true")
                useServer = true;
            else
                useServer = false;

            // Must precede DisplayMessageText, which writes to Messages_Txt, a control created
            // here.
            InitializeComponent();

            // Start-up errors are shown in the window instead of thrown; enableWake already
            // catches its own exceptions.
            try
            {
                string message = "DaltaLin.Client Started...";

                DisplayMessageText(message);
                log.Info(message);

                // execute the Wake enable primitive
                enableWake();
            }
            catch (Exception ex)
            {
                DisplayMessageText(ex.Message);
                log.Info(ex.Message);

            }

        }


        /// <summary>
        /// This function registers for wake events and enables wake session
        /// </summary>
        public void enableWake()
        {
            // Handlers are attached before enable() so they are in place once the session starts
            // reporting. Failures are shown and logged with one level of inner exception instead
            // of rethrown, which can leave wakeObj null or not enabled.
            try
            {
                wakeObj = new Wake(appId);
                wakeObj.WakeSessionChanged += new Wake.WakeStatusChangedDelegate(wake_WakeStatusChanged);
                wakeObj.WakeContextChanged += new Wake.WakeContextChangedDelegate(wake_WakeContextChanged);
                wakeObj.WakeEvent += new Wake.WakeEventDelegate(wake_PlatformWokeUp);
                wakeObj.enable();
            }
            catch (Exception ex)
            {
                DisplayMessageText(ex.Message);
                log.Info(ex.Message);
                if (ex.InnerException != null)
                {
                    DisplayMessageText(ex.InnerException.Message);
                    log.Info(ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// Queues the text onto the window's dispatcher so Messages_Txt is written only on the UI
        /// thread, whatever thread calls this; a null message is dropped. args is wrapped in a
        /// second object[] so BeginInvoke passes it as the delegate's single object[] parameter
        /// instead of spreading it into separate arguments.
        /// </summary>
        public void dumpMessageToGUI(string message)
        {
            if (message != null)
            {
                var args = new object[] { message };
                GUIUpdateDelegate ucDelegate = new GUIUpdateDelegate(UpdateMessageText);
                Dispatcher.BeginInvoke(ucDelegate, new object[] { args });
            }
        }

        /// <summary>
        /// Logs every session field, then queues UpdateSessionInfo with nine entries in fixed
        /// order: 0 SessionId, 1 WakeURI, 2 HibernateSupported, 3 LanStatus, 4 LastWakePacket, 5
        /// PlatformType, 6 SubStatus, 7 WakeState, 8 WlanStatus. UpdateSessionInfo reads by these
        /// indexes, so both sides must change together.
        /// </summary>
        public void dumpSessionToGUIandLog(SessionInfo session)
        {
            log.InfoFormat("SessionInfo: SessionId={0}; WakeURI={1}; HibernateSupported={2}; LanStatus={3}; LastWakePacket={4}; PlatformType={5}; SubStatus={6}; WakeState={7}; WlanStatus={8}",
                                    session.SessionId,
                                    session.WakeURI, 
                                    session.HibernateSupported, 
                                    session.LanStatus, 
                                    session.LastWakePacket, 
                                    session.PlatformType, 
                                    session.SubStatus, 
                                    session.WakeState, 
                                    session.WlanStatus);

            var args = new object[] { session.SessionId.ToString(), 
                                        session.WakeURI, 
                                        session.HibernateSupported.ToString(), 
                                        session.LanStatus, 
                                        session.LastWakePacket, 
                                        session.PlatformType, 
                                        session.SubStatus, 
                                        session.WakeState, 
                                        session.WlanStatus };
            GUIUpdateDelegate ucDelegate = new GUIUpdateDelegate(UpdateSessionInfo);
            Dispatcher.BeginInvoke(ucDelegate, new object[] { args });
        }

        /// <summary>
        /// Same pattern for context data: index 0 is MaxSecondsInS0 and index 1 is
        /// SecondsNextNoWakeDuration, as UpdateContextInfo reads them.
        /// </summary>
        public void dumpContextToGUIandLog(ContextInfo context)
        {
            log.InfoFormat("ContextInfo: MaxSecondsInS0={0}; SecondsNextNoWakeDuration={1}",
                            context.MaxSecondsInS0,
                            context.SecondsNextNoWakeDuration);

            var args = new object[] { context.MaxSecondsInS0, context.SecondsNextNoWakeDuration };
            GUIUpdateDelegate ucDelegate = new GUIUpdateDelegate(UpdateContextInfo);
            Dispatcher.BeginInvoke(ucDelegate, new object[] { args });
        }

        /// <summary>
        /// This function deregisters for Wake Packets and disables the remote wake session.
        /// </summary>
        public void disableWake()
        {
            // Failures, including a null wakeObj when enableWake never succeeded, are displayed
            // and logged instead of propagated. DisplayMessageText writes to the control directly,
            // so this must be called on the UI thread, as OnClosing does.
            try
            {
                wakeObj.disable();
            }
            catch (Exception ex)
            {
                DisplayMessageText(ex.Message);
                log.Error(ex.Message);
                if (ex.InnerException != null)
                {
                    DisplayMessageText(ex.InnerException.Message);
                    log.Info(ex.InnerException.Message);
                }
            }
        }

        #region Wake Callback Routines
        /// <summary>
        /// Uses the Wake object passed in, which shadows the field of the same name, and copies
        /// just the two context values.
        /// </summary>
        public void wake_WakeContextChanged(Wake wakeObj)
        {
            ContextInfo context = new ContextInfo();

            log.Info("WakeContextChanged");
            context.MaxSecondsInS0 = wakeObj.MaxSecondsInS0;
            context.SecondsNextNoWakeDuration = wakeObj.SecondsNextNoWakeDuration;
            dumpContextToGUIandLog(context);

        }

        /// <summary>
        /// Fills a SessionInfo with every field for display, and a Packet with the Update action,
        /// host name, WakeURI, SessionId and WakeState; the other session fields are displayed but
        /// not sent.
        /// </summary>
        private void wake_WakeStatusChanged(Wake wakeObj)
        {
            Packet wTxPacket = new Packet();
            SessionInfo session = new SessionInfo();
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Packet));

            log.Info("WakeStatusChanged");

            wTxPacket.action = (int)ServerComm.Mode.Update;
            wTxPacket.machineName = Dns.GetHostName();

            wTxPacket.WakeURI = session.WakeURI = wakeObj.WakeURI;
            wTxPacket.SessionId = session.SessionId = wakeObj.SessionId;
            wTxPacket.WakeState = session.WakeState = wakeObj.WakeState;
            session.HibernateSupported = wakeObj.HibernateSupported;
            session.LanStatus = wakeObj.LanStatus;
            session.LastWakePacket = wakeObj.LastWakePacket;
            session.PlatformType = wakeObj.PlatformType;
            session.SubStatus = wakeObj.SubStatus;
            session.WlanStatus = wakeObj.WlanStatus;
            dumpSessionToGUIandLog(session);

            if (useServer)
            {
                int retry = 0;

                // set BUSY bit while making a remote server connection
                if (busySet == false) 
                {
                    log.Info("setting busy bit for SessionInfo update to server...");
                    wakeObj.setBusy(true);
                }
                // retry++ < 3 runs the body with retry 0, 1 and 2: three attempts, each failure
                // followed by a 3-second sleep, so three failures block this callback for at least
                // 9 seconds before the busy bit is cleared.
                while (retry++ < 3)
                {
                    try
                    {
                        using (TcpClient tcpc = new TcpClient())
                        {
                            // Convert.ToInt32 is inside the try, so a non-numeric ServerPort fails
                            // each attempt like a connection error. The packet is written as JSON
                            // directly onto the stream and no reply is read.
                            tcpc.Connect(serverIP, Convert.ToInt32(serverPort));
                            string message = "Sending SessionInfo to DaltaLin.AppServer...";
                            dumpMessageToGUI(message);
                            log.Info(message);
                            NetworkStream ns = tcpc.GetStream();
                            js.WriteObject(ns, wTxPacket);
                            tcpc.Close();
                        }
                        serverConnected = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        dumpMessageToGUI(ex.Message + CRLF);
                        log.Error(ex.Message);
                        if (ex.InnerException != null)
                        {
                            dumpMessageToGUI(ex.InnerException.Message + CRLF);
                            log.Error(ex.InnerException.Message);
                        }
                        // retry after 3 seconds
                        Thread.Sleep(3000);
                    }
                }
                // clear busy bit after remote server update
                if (busySet == false)
                {
                    wakeObj.setBusy(false);
                    log.Info("clearing busy bit for SessionInfo update to server...");
                }
            }
        }

        /// <summary>
        /// For a targeted wake the payload is Base64 text decoded as UTF-8 and compared exactly
        /// with "rw", "rwav" and the empty string; any other text is logged with no mode change. A
        /// payload that is not valid Base64 makes FromBase64String throw a FormatException, which
        /// is not caught in this handler.
        /// </summary>
        private void wake_PlatformWokeUp(Wake wakeObj, bool targeted, string wakePacket)
        {
            string type;
            string message;

            if (targeted == true)
            {
                byte[] messageBytes = Convert.FromBase64String(wakePacket);
                type = System.Text.Encoding.UTF8.GetString(messageBytes);

                log.Info("Targeted Remote Wake, message = " + type);

                if (type == "rw")
                {
                    dumpMessageToGUI("Targeted Remote Wake - RemoteWakeMode");
                    log.Info("Setting RemoteWake Mode with Busy Bit set");
                    wakeObj.setRemoteWakeMode();
                }
                // Holds the busy bit on this thread for about 13 seconds: a 10-second wait, then
                // three exclamation sounds one second apart, then the bit is cleared.
                if (type == "rwav")
                {
                    dumpMessageToGUI("Targeted Remote Wake - RemoteWakeAVMode");
                    log.Info("Setting RemoteWake AV Mode with Busy Bit set");
                    wakeObj.setRemoteWakeAVMode();
                    wakeObj.setBusy(true);
                    Thread.Sleep(10000);
                    for (int i = 0; i < 3; i++)
                    {
                        System.Media.SystemSounds.Exclamation.Play();
                        Thread.Sleep(1000);
                    }
                    wakeObj.setBusy(false);
                }
                if (type == "")
                {
                    dumpMessageToGUI("Targeted Remote Wake - NormalMode");
                    log.Info("Setting Normal Mode with no Busy Bit set");
                    wakeObj.setNormalMode();
                }
            }
            else
            {
                // For a non-targeted wake the payload is not read and no mode is set.
                message = "Generic Remote Wake";
                log.Info(message);
                dumpMessageToGUI(message);
                type = "none";
            }

        }
#endregion

        /// <summary>
        /// A single object[] parameter lets one delegate type serve all three Update methods
        /// through Dispatcher.BeginInvoke.
        /// </summary>
        public delegate void GUIUpdateDelegate(object[] x);

        private void UpdateSessionInfo(object[] session)
        {
            SessionId_Txt.Text = session[0].ToString();
            WakeURI_Txt.Text = session[1].ToString();
            HibernateSupported_Txt.Text = session[2].ToString();
            LANStatus_Txt.Text = session[3].ToString();
            if(session[4] != null)
            {
                byte[] packetBytes = Convert.FromBase64String(session[4].ToString()); 
                string packetReceived = System.Text.Encoding.UTF8.GetString(packetBytes);
                LastWakePacket_Txt.Text = packetReceived;
            }
            else
                LastWakePacket_Txt.Text = "<none>";
            PlatformType_Txt.Text = session[5].ToString();
            SubStatus_Txt.Text = session[6].ToString();
            WakeState_Txt.Text = session[7].ToString();
            WLANStatus_Txt.Text = session[8].ToString();        
        }

        /// <summary>
        /// Reads the two-entry array built by dumpContextToGUIandLog.
        /// </summary>
        private void UpdateContextInfo(object[] context)
        {
            MaxSecondsInS0_Txt.Text = context[0].ToString();
            SecondsNextNoWakeDuration_Txt.Text = context[1].ToString();
        }

        /// <summary>
        /// Dispatcher target for dumpMessageToGUI; it scrolls before appending, so the view lands
        /// at the end of the previous text, not the new line.
        /// </summary>
        private void UpdateMessageText(object[] message)
        {
            Messages_Txt.ScrollToEnd();
            Messages_Txt.AppendText(message[0].ToString() + CRLF);
        }

        /// <summary>
        /// Direct version for code already on the UI thread, such as the constructor, enableWake
        /// and OnClosing.
        /// </summary>
        private void DisplayMessageText(string message)
        {
            Messages_Txt.ScrollToEnd();
            Messages_Txt.AppendText(message + CRLF);
        }



        /// <summary>
        /// Clears the busy bit first when busySet is true so it is not left set across the suspend.
        /// SetSuspendState(Suspend, true, false) forces the suspend and keeps wake events enabled,
        /// so a wake event can resume the machine.
        /// </summary>
        private void Sleep_Btn_Click(object sender, RoutedEventArgs e)
        {
            // Clear Busy bit before passing for sleep
            if (busySet == true)
            {
               wakeObj.setBusy(false);
               busySet = false;
               log.Info("clearing busy bit prior to sleep...");
            }
                log.Info("user initiated sleep...");
            // Test the normal sleep callback
            System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, true, false);
        }

        /// <summary>
        /// Does nothing unless useServer is set and at least one Update reached the server; in that
        /// case it returns without disabling wake. Otherwise it disables the wake session, then
        /// sends a Delete packet carrying only the action and host name, with the same three tries
        /// and 3-second waits as the Update path, which can delay the close by several seconds.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (useServer)
            {
                if (serverConnected == false)
                    return;
                try
                {
                    disableWake();
                    Packet wTxPacket = new Packet();
                    DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(Packet));
                    string message;

                    log.Info("MainWindow_Closed");
                    wTxPacket.action = (int)ServerComm.Mode.Delete;
                    wTxPacket.machineName = Dns.GetHostName();

                    int retry = 0;

                    while (retry++ < 3)
                    {
                        try
                        {
                            using (TcpClient tcpc = new TcpClient())
                            {
                                tcpc.Connect(serverIP, Convert.ToInt32(serverPort));
                                message = "Sending Delete to DaltaLin.AppServer...";
                                log.Info(message);
                                NetworkStream ns = tcpc.GetStream();
                                js.WriteObject(ns, wTxPacket);
                                tcpc.Close();
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            DisplayMessageText(ex.Message + CRLF);
                            log.Error(ex.Message);
                            if (ex.InnerException != null)
                            {
                                DisplayMessageText(ex.InnerException.Message + CRLF);
                                log.Error(ex.InnerException.Message);
                            }
                            // retry after 3 seconds
                            Thread.Sleep(3000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the retry loop are only logged; e.Cancel is never set, so the
                    // window still closes.
                    log.Info(ex.Message);
                }
            }
        }
    }
}
