/*
 * Declares the main window's state and its constructor. The fields track the connection to the
 * device, the server and the modem, update checking, logging, event-list filters, which columns
 * are visible, and the collections bound to the UI. The constructor first builds the XAML
 * components. It then reads the command-line arguments that the application stored before the
 * window was created, and uses them to reveal hidden controls or change feature flags. Finally it
 * turns the assembly version into a two-decimal number shown in the title.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Threading;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Timers;
using Microsoft.Win32;
using System.Windows.Resources;
using System.Windows.Markup;
using System.Globalization;
using System.Windows.Media.Animation;
using FTD2XX_NET;
using System.Reflection;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private DeviceConnector deviceConnector = null;
        private CommunicationHandler comHandler = null;

        private Thread comThread = null;

        private Thread cmdThread = null;
        private Thread updateThread = null;

        private const int numEventMatrices = 26;
        private const int numSmsText = 26;
        private DateTime autoUpdateTime;
        /// <summary>
        /// Set in the constructor from the assembly's major and minor version numbers, for example
        /// 3.7 becomes 3.07.
        /// </summary>
        private decimal Version = 0;
        internal const string ProductName = "easyAID";
        /// <summary>
        /// Registry key path under which the Remoter's settings are kept.
        /// </summary>
        internal const string SettingsPath = @"SOFTWARE\Halvorix\easyAID\Remoter";
        private int deviceFwVersion = 0;

        /// <summary>
        /// These observable collections are created when the field is declared, so they are never
        /// null and can be bound before any data arrives.
        /// </summary>
        private ObservableCollection<AlarmEventControlDescriptor> alarmEventControlDescriptors = new ObservableCollection<AlarmEventControlDescriptor>();
        private ObservableCollection<EventListDescriptor> eventListDescriptors = new ObservableCollection<EventListDescriptor>();
        private ObservableCollection<FileListDescriptor> fileListDescriptors = new ObservableCollection<FileListDescriptor>();
        private ObservableCollection<LanguageManager.LanguageDescriptor> languageDescriptors = new ObservableCollection<LanguageManager.LanguageDescriptor>();
        private ObservableCollection<GprsConfigFile.Entry> gprsSettings = new ObservableCollection<GprsConfigFile.Entry>();

        private bool isConnected = false;
        private bool isServerConnected = false;
        private bool isHandShaked = false;
        private bool isExit = false;
        private int numConfigs = 93;
        private int badPasswordCounter = 0;
        private WindowModuleConfig windowModuleConfig = null;
        /// <summary>
        /// Internet (3G) and modem (CSD) connections are tracked by separate flags from the modem's
        /// own connect and wait state below.
        /// </summary>
        private bool isInternetConnection = false; // 3G
        private bool isModemConnection = false; // CSD
        private bool isModemConnected = false;
        private bool isModemWaitingForConnecting = false;
        private bool isModemReadyForCsdConnect = false;
        private bool isNeedUpdate = false;

        private int autoUpdateCounter = 0;
        private int autoUpdatePeriod = 1200;

        // device-specific update parameters
        private string productId = "easyAID_Remoter"; // proCom module; ASCII
        private string tempFileNameForUpdate = String.Empty;

        private bool isSilentRemoterUpdate = true;
        /// <summary>
        /// When set, the last downloaded update file is kept under the same timestamp.
        /// </summary>
        private bool isSaveDownloadedFile = false; // save last downloaded update file with the same timestamp

        private string[] stateBuffers = new string[16];

        string gprsConfigName = @"gprs.cfg";
        bool isGprsAutoLogin = false;

        private bool isTestUpdate = false;
        private bool isLogEnable = true;
        private bool isStatusEnable = true;
        private bool isEventListEnable = true;
        private bool isNotificationModeAlways = false;

        private string[] fileUploadList = null;
        private int fileUploadIndex = 0;

        private bool eventList_isCid = true;
        private bool eventList_isPhone = true;
        private bool eventList_isSms = true;
        private bool eventList_isGprs = true;
        private bool eventList_isMonStation = false;

        /// <summary>
        /// Defaults to GSM. The companion flag below records whether -gsm or -gprs was given
        /// explicitly on the command line.
        /// </summary>
        private bool isGsmAid = true;
        private bool isGsmAidParam = false;

        private bool isVisiblePartCode = true;
        private bool isVisibleCid = true;
        private bool isVisibleZone = true;
        private bool isVisiblePhones = false;
        private bool isVisibleMonStation = true;
        private bool isVisibleGprs = true;
        private bool isVisibleAudioIndex = false;
        private bool isVisibleSms = false;
        private bool isVisibleRelays = false;

        private bool isLogTime = false;
        private string logFileName = null;
        private bool isVersionCheck = true;

        /// <summary>
        /// Constructs a new instance of the MainApplication class.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because the argument loop below sets properties on named controls
            // that only exist after the components are loaded.
            InitializeComponent();

            // Relies on the application having stored the argument array under this key before the
            // window is constructed.
            string[] args = (string[])App.Current.Properties["CmdLineArgs"];

            // Each argument is compared exactly and case-sensitively, and unknown arguments are
            // ignored. If both -gsm and -gprs are given, whichever comes later wins, because each
            // one overwrites the flag.
            foreach (var item in args)
            {
                if (item.Equals("-consoleinput"))
                {
                    this.tbxConsoleInput.Visibility = Visibility.Visible;
                }
                else if (item.Equals("-fileman"))
                {
                    this.tiFileman.Visibility = Visibility.Visible;
                }
                else if (item.Equals("-deleventbutton"))
                {
                    this.btnEraseEventList.Visibility = Visibility.Visible;
                }
                else if (item.Equals("-nosilentupdate")) // Invisible
                {
                    // Clears the default silent update behaviour. This switch shows nothing in the
                    // UI.
                    this.isSilentRemoterUpdate = false;
                }
                else if (item.Equals("-testupdate"))
                {
                    this.isTestUpdate = true;
                }
                else if (item.Equals("-gprsautologin"))
                {
                    this.isGprsAutoLogin = true;
                }
                else if (item.Equals("-nolog"))
                {
                    this.isLogEnable = false;
                }
                else if (item.Equals("-nostatus"))
                {
                    this.isStatusEnable = false;
                }
                else if (item.Equals("-noeventlist"))
                {
                    this.isEventListEnable = false;
                }
                else if (item.Equals("-notmodealways"))
                {
                    this.isNotificationModeAlways = true;
                }
                else if (item.Equals("-smslimit"))
                {
                    this.gridSmsLimit.Visibility = Visibility.Visible;
                }
                else if (item.Equals("-gsm"))
                {
                    this.isGsmAid = true;
                    // Marks the GSM or GPRS choice as set by the command line rather than left at
                    // its default.
                    this.isGsmAidParam = true;
                }
                else if (item.Equals("-gprs"))
                {
                    this.isGsmAid = false;
                    this.isGsmAidParam = true;
                }
                else if (item.Equals("-logtime"))
                {
                    this.isLogTime = true;
                }
                else if (item.StartsWith("-logfile:"))
                {
                    // Skips the 9 characters of "-logfile:", so "-logfile:out.txt" gives
                    // "out.txt". A bare "-logfile:" gives an empty name rather than null.
                    this.logFileName = item.Substring(9);
                }
                else if (item.Equals("-noversioncheck"))
                {
                    this.isVersionCheck = false;
                }
            }

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Packs major and minor into one integer and divides by 100 as a decimal. For example,
            // version 2.15 gives 215, which becomes 2.15.
            this.Version = (Convert.ToDecimal(version.Major * 100 + version.Minor)) / 100;
            // The invariant culture and the N2 format always print a dot and two decimals, so
            // version 2.5 shows as "easyAID Remoter v2.05" whatever the user's locale.
            this.Title = string.Format(CultureInfo.InvariantCulture, "{0} {1} v{2:N2}", ProductName, "Remoter", this.Version);
        }
    }
}
