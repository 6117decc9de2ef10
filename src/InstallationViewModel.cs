/*
 * Runs the installer UI on top of the WiX Burn bootstrapper engine. The constructor subscribes to
 * the engine's detect, plan and apply events, and each handler turns an engine callback into the
 * State, progress and message properties that the window binds to. Control passes through these
 * steps in order: Refresh runs the launch checks and calls Engine.Detect; the detect handlers fill
 * Packages and set Installed, Upgrade and Downgrade; DetectComplete picks a state, or a command or
 * automatic step calls Plan; PlanComplete calls Apply; the package and progress callbacks run
 * until ApplyComplete records the final status. Engine callbacks run on the engine's own thread,
 * so window work goes through the view's dispatcher, and the Canceled flag is read and written
 * under a lock on this instance. Progress, message and error callbacks stop the engine by
 * answering Result.Cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Cyteza.Ets4.Setup.Properties;

namespace Cyteza.Ets4.Setup
{
    /// <summary>
    /// Every hand-written settable property below raises OnPropertyChanged only when its value
    /// changes, except ErrorText, which raises it on every set.
    /// </summary>
    public class InstallationViewModel : PropertyNotifyBase
    {
        #region native stuff
        // ReSharper disable UnusedField.Local
        const int MAX_PATH = 260;
        /// <summary>
        /// Product code compared case-insensitively with related bundles and related MSI packages
        /// during detection. A match with a downgrade or upgrade operation sets Downgrade or
        /// Upgrade.
        /// </summary>
        const string Ets40ProductCode = "{A9F2E6BA-6756-4D8D-808E-671F4862EF2B}";
        /// <summary>
        /// Compared with wProductType to tell client editions from server editions that share one
        /// version number.
        /// </summary>
        const int VER_NT_WORKSTATION = 1;
        const int VER_NT_SERVER = 3;
        /// <summary>
        /// System-metric index passed to GetSystemMetrics; a nonzero result marks a 5.2 server as
        /// the R2 release.
        /// </summary>
        const int SM_SERVERR2 = 89;

        /// <summary>
        /// Fills an SHSTOCKICONINFO for a stock shell icon and returns an HRESULT, which ShieldIcon
        /// turns into an exception when it fails.
        /// </summary>
        [DllImport("Shell32.dll")]
        static extern int SHGetStockIconInfo(SHSTOCKICONID siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        /// <summary>
        /// Releases the icon handle that SHGetStockIconInfo hands out when SHGSI_ICON is requested;
        /// ShieldIcon calls it after copying the icon into a WPF bitmap.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Bits combined with OR. SHGSI_LARGEICON is zero, so a large icon is what you get whenever
        /// SHGSI_SMALLICON is left out.
        /// </summary>
        [Flags]
        // ReSharper disable InconsistentNaming
        enum SHGSI : uint
        {
            SHGSI_ICONLOCATION = 0,
            SHGSI_ICON = 0x000000100,
            SHGSI_SYSICONINDEX = 0x000004000,
            SHGSI_LINKOVERLAY = 0x000008000,
            SHGSI_SELECTED = 0x000010000,
            SHGSI_LARGEICON = 0x000000000,
            SHGSI_SMALLICON = 0x000000001,
            SHGSI_SHELLICONSIZE = 0x000000004
        }
        // ReSharper restore InconsistentNaming

        enum SHSTOCKICONID : uint
        {
            SIID_DOCNOASSOC = 0,
            SIID_DOCASSOC = 1,
            SIID_APPLICATION = 2,
            SIID_FOLDER = 3,
            SIID_FOLDEROPEN = 4,
            SIID_DRIVE525 = 5,
            SIID_DRIVE35 = 6,
            SIID_DRIVEREMOVE = 7,
            SIID_DRIVEFIXED = 8,
            SIID_DRIVENET = 9,
            SIID_DRIVENETDISABLED = 10,
            SIID_DRIVECD = 11,
            SIID_DRIVERAM = 12,
            SIID_WORLD = 13,
            SIID_SERVER = 15,
            SIID_PRINTER = 16,
            SIID_MYNETWORK = 17,
            SIID_FIND = 22,
            SIID_HELP = 23,
            SIID_SHARE = 28,
            SIID_LINK = 29,
            SIID_SLOWFILE = 30,
            SIID_RECYCLER = 31,
            SIID_RECYCLERFULL = 32,
            SIID_MEDIACDAUDIO = 40,
            SIID_LOCK = 47,
            SIID_AUTOLIST = 49,
            SIID_PRINTERNET = 50,
            SIID_SERVERSHARE = 51,
            SIID_PRINTERFAX = 52,
            SIID_PRINTERFAXNET = 53,
            SIID_PRINTERFILE = 54,
            SIID_STACK = 55,
            SIID_MEDIASVCD = 56,
            SIID_STUFFEDFOLDER = 57,
            SIID_DRIVEUNKNOWN = 58,
            SIID_DRIVEDVD = 59,
            SIID_MEDIADVD = 60,
            SIID_MEDIADVDRAM = 61,
            SIID_MEDIADVDRW = 62,
            SIID_MEDIADVDR = 63,
            SIID_MEDIADVDROM = 64,
            SIID_MEDIACDAUDIOPLUS = 65,
            SIID_MEDIACDRW = 66,
            SIID_MEDIACDR = 67,
            SIID_MEDIACDBURN = 68,
            SIID_MEDIABLANKCD = 69,
            SIID_MEDIACDROM = 70,
            SIID_AUDIOFILES = 71,
            SIID_IMAGEFILES = 72,
            SIID_VIDEOFILES = 73,
            SIID_MIXEDFILES = 74,
            SIID_FOLDERBACK = 75,
            SIID_FOLDERFRONT = 76,
            SIID_SHIELD = 77,
            SIID_WARNING = 78,
            SIID_INFO = 79,
            SIID_ERROR = 80,
            SIID_KEY = 81,
            SIID_SOFTWARE = 82,
            SIID_RENAME = 83,
            SIID_DELETE = 84,
            SIID_MEDIAAUDIODVD = 85,
            SIID_MEDIAMOVIEDVD = 86,
            SIID_MEDIAENHANCEDCD = 87,
            SIID_MEDIAENHANCEDDVD = 88,
            SIID_MEDIAHDDVD = 89,
            SIID_MEDIABLURAY = 90,
            SIID_MEDIAVCD = 91,
            SIID_MEDIADVDPLUSR = 92,
            SIID_MEDIADVDPLUSRW = 93,
            SIID_DESKTOPPC = 94,
            SIID_MOBILEPC = 95,
            SIID_USERS = 96,
            SIID_MEDIASMARTMEDIA = 97,
            SIID_MEDIACOMPACTFLASH = 98,
            SIID_DEVICECELLPHONE = 99,
            SIID_DEVICECAMERA = 100,
            SIID_DEVICEVIDEOCAMERA = 101,
            SIID_DEVICEAUDIOPLAYER = 102,
            SIID_NETWORKCONNECT = 103,
            SIID_INTERNET = 104,
            SIID_ZIPFILE = 105,
            SIID_SETTINGS = 106,
            SIID_DRIVEHDDVD = 132,
            SIID_DRIVEBD = 133,
            SIID_MEDIAHDDVDROM = 134,
            SIID_MEDIAHDDVDR = 135,
            SIID_MEDIAHDDVDRAM = 136,
            SIID_MEDIABDROM = 137,
            SIID_MEDIABDR = 138,
            SIID_MEDIABDRE = 139,
            SIID_CLUSTEREDDRIVE = 140,
            SIID_MAX_ICONS = 174
        }

        /// <summary>
        /// The layout must match the native struct. cbSize must hold the marshalled size before the
        /// call, and szPath is a fixed buffer of MAX_PATH characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysIconIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string szPath;
        }

        /// <summary>
        /// Returns false on failure. The caller must set dwOSVersionInfoSize first, because that
        /// field tells the function which struct layout it was given.
        /// </summary>
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi)]
        static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// wProductType separates workstation from server, and wServicePackMajor is the value
        /// VerifyServicePack compares.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Filled by msi.dll's DllGetVersion; cbSize must hold the struct size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DLLVERSIONINFO
        {
            public int cbSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformID;
        }

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Winapi)]
        internal static extern int GetSystemMetrics(int smIndex);

        /// <summary>
        /// Bound to the DllGetVersion export of msi.dll; VerifyInstallerVersion reads the major and
        /// minor numbers it returns.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "DllGetVersion", CallingConvention = CallingConvention.Winapi)]
        internal static extern int MsiDllGetVersion(ref DLLVERSIONINFO dllVersionInfo);

        /// <summary>
        /// Reads a product property into valueBuf. len goes in as the buffer capacity in characters
        /// and comes back as the length of the value.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);
        // ReSharper restore UnusedField.Local
        #endregion

        readonly RootViewModel _root;
        /// <summary>
        /// Packages that IsPackageApplicable accepted during detection, in the order they were
        /// detected. The execute handlers look them up by PackageId to show which one is running
        /// and how it ended.
        /// </summary>
        readonly ObservableCollection<PackageInfo> _packages = new ObservableCollection<PackageInfo>();
        /// <summary>
        /// Counts how many times ResolveSource was asked for a source, per package or container,
        /// during the current apply. ApplyBegin clears it.
        /// </summary>
        readonly Dictionary<string, int> _downloadRetries;
        bool _canceled;
        bool _downgrade;
        bool _upgrade;
        bool _installed;
        InstallationState _state;
        /// <summary>
        /// Set by Plan and cleared by DetectBegin. Title uses it to tell a failed action apart from
        /// a failure that happened before any plan.
        /// </summary>
        bool _planAttempted;
        /// <summary>
        /// The action most recently passed to Plan. TryAgainCommand plans it again, and Title,
        /// ExecutePackageBegin and ExecutePackageComplete branch on it.
        /// </summary>
        LaunchAction _plannedAction;
        bool _eulaAcceptChecked;
        /// <summary>
        /// Null until RequiresElevation first computes it; later reads reuse the cached answer.
        /// </summary>
        bool? _requiresElevation;
        /// <summary>
        /// Window handle captured in Plan and passed to Engine.Apply in PlanComplete; it is zero
        /// when there is no view.
        /// </summary>
        IntPtr _hwnd;
        /// <summary>
        /// True while the running package allows immediate cancel. When false, the cancel command
        /// only sets CancelPending, and the prompt waits until the next package starts.
        /// </summary>
        bool _canCancelDuringApply = true;
        string _errorText;

        /// <summary>
        /// Through these handlers, the engine's events keep a reference to this instance. Every
        /// handler listed here must exist before the engine raises its first detect event, because
        /// Refresh starts detection.
        /// </summary>
        public InstallationViewModel(RootViewModel root)
        {
            _root = root;
            _downloadRetries = new Dictionary<string, int>();

            Ets4Setup.Model.Bootstrapper.DetectBegin += DetectBegin;
            Ets4Setup.Model.Bootstrapper.DetectRelatedBundle += DetectedRelatedBundle;
            Ets4Setup.Model.Bootstrapper.DetectPackageComplete += DetectedPackage;
            Ets4Setup.Model.Bootstrapper.DetectRelatedMsiPackage += DetectedRelatedMsiPackage;
            Ets4Setup.Model.Bootstrapper.DetectComplete += DetectComplete;
            Ets4Setup.Model.Bootstrapper.PlanPackageBegin += PlanPackageBegin;
            Ets4Setup.Model.Bootstrapper.PlanComplete += PlanComplete;
            Ets4Setup.Model.Bootstrapper.CacheAcquireProgress += ApplyCacheProgress;
            Ets4Setup.Model.Bootstrapper.ApplyBegin += ApplyBegin;
            Ets4Setup.Model.Bootstrapper.ExecutePackageBegin += ExecutePackageBegin;
            Ets4Setup.Model.Bootstrapper.ExecutePackageComplete += ExecutePackageComplete;
            Ets4Setup.Model.Bootstrapper.ExecuteProgress += ApplyExecuteProgress;
            Ets4Setup.Model.Bootstrapper.Progress += ApplyProgress;
            Ets4Setup.Model.Bootstrapper.ExecuteMsiMessage += ExecuteMsiMessage;
            Ets4Setup.Model.Bootstrapper.Error += ExecuteError;
            Ets4Setup.Model.Bootstrapper.ResolveSource += ResolveSource;
            Ets4Setup.Model.Bootstrapper.ApplyComplete += ApplyComplete;
        }

        public ObservableCollection<PackageInfo> Packages
        {
            get { return _packages; }
        }

        /// <summary>
        /// Set by the cancel prompt or by an ERROR_CANCELLED error, and cleared by Refresh and
        /// Plan. Progress, message and error callbacks answer Cancel while it is true, and Title
        /// reports a cancel when the state is Failed.
        /// </summary>
        public bool Canceled
        {
            get { return _canceled; }
            set
            {
                if (_canceled != value)
                {
                    _canceled = value;
                    OnPropertyChanged("Canceled");
                }
            }
        }

        /// <summary>
        /// Last MSI message or error text; engine callbacks write it under the instance lock.
        /// </summary>
        string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// Overall percentage from the engine's Progress event. CacheProgress and ExecuteProgress
        /// below carry the cache-acquire and execute phases separately.
        /// </summary>
        int _progress;
        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        int _cacheProgress;
        public int CacheProgress
        {
            get { return _cacheProgress; }
            set
            {
                if (_cacheProgress != value)
                {
                    _cacheProgress = value;
                    OnPropertyChanged("CacheProgress");
                }
            }
        }

        int _executeProgress;
        public int ExecuteProgress
        {
            get { return _executeProgress; }
            set
            {
                if (_executeProgress != value)
                {
                    _executeProgress = value;
                    OnPropertyChanged("ExecuteProgress");
                }
            }
        }

        public bool Downgrade
        {
            get { return _downgrade; }
            set
            {
                if (_downgrade != value)
                {
                    _downgrade = value;
                    OnPropertyChanged("Downgrade");
                }
            }
        }

        public bool Upgrade
        {
            get { return _upgrade; }
            set
            {
                if (_upgrade != value)
                {
                    _upgrade = value;
                    OnPropertyChanged("Upgrade");
                }
            }
        }

        public bool Installed
        {
            get { return _installed; }
            set
            {
                if (_installed != value)
                {
                    _installed = value;
                    OnPropertyChanged("Installed");
                }
            }
        }

        public bool EulaAcceptChecked
        {
            get { return _eulaAcceptChecked; }
            set
            {
                if (_eulaAcceptChecked != value)
                {
                    _eulaAcceptChecked = value;
                    OnPropertyChanged("EulaAcceptChecked");
                }
            }
        }

        /// <summary>
        /// Set when the user asks to cancel during a package that can't be cancelled.
        /// ExecutePackageBegin clears it and shows the prompt before the next package runs.
        /// </summary>
        bool _cancelPending;
        public bool CancelPending
        {
            get { return _cancelPending; }
            set
            {
                if (_cancelPending != value)
                {
                    _cancelPending = value;
                    OnPropertyChanged("CancelPending");
                }
            }
        }

        /// <summary>
        /// Returns null on OS versions below 6 or on any failure; otherwise a bitmap copied from
        /// the small stock shield icon. A new bitmap is built on every read.
        /// </summary>
        public ImageSource ShieldIcon
        {
            get
            {
                ImageSource result = null;

                // The shield icon isn't available prior to Vista.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    try
                    {
                        var stockIconInfo = new SHSTOCKICONINFO();
                        stockIconInfo.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));

                        // ThrowExceptionForHR throws on a failing HRESULT, which jumps to the
                        // catch and leaves result null.
                        Marshal.ThrowExceptionForHR(SHGetStockIconInfo(
                            SHSTOCKICONID.SIID_SHIELD,
                            SHGSI.SHGSI_ICON | SHGSI.SHGSI_SMALLICON,
                            ref stockIconInfo));

                        // Copies the icon's pixels into a WPF bitmap, so the native handle can be
                        // destroyed right after.
                        result = Imaging.CreateBitmapSourceFromHIcon(stockIconInfo.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

                        DestroyIcon(stockIconInfo.hIcon);
                    }
                    catch (Exception) // ignore failures
                    {
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Collapsed when the process already runs as an administrator, or on an OS version below
        /// 6.
        /// </summary>
        public Visibility ShieldIconVisibility
        {
            get { return this.RequiresElevation ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool RequiresElevation
        {
            get
            {
                // Computed on the first read only. Before version 6 no elevation is assumed; from
                // then on, elevation is needed exactly when the current identity is not in the
                // built-in Administrators role.
                if (!this._requiresElevation.HasValue)
                {
                    if (Environment.OSVersion.Version.Major < 6)
                    {
                        this._requiresElevation = false;
                    }
                    else
                    {
                        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                        this._requiresElevation = !principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }

                return this._requiresElevation.Value;
            }
        }

        ICommand _acceptEulaCommand;
        public ICommand AcceptEulaCommand
        {
            get
            {
                if (this._acceptEulaCommand == null)
                {
                    // Runs only from DetectedAbsent with the EULA checkbox ticked. It moves State
                    // to EulaAccepted, which enables InstallCommand and shows the install button.
                    this._acceptEulaCommand = new RelayCommand(
                        param => this.State = InstallationState.EulaAccepted,
                        param => (this._state == InstallationState.DetectedAbsent && EulaAcceptChecked));
                }

                return this._acceptEulaCommand;
            }
        }

        ICommand _closeCommand;
        public ICommand CloseCommand
        {
            get
            {
                if (this._closeCommand == null)
                {
                    // Closing is blocked only while the engine is applying.
                    this._closeCommand = new RelayCommand(
                        param => Ets4Setup.View.Close(),
                        param => (this._state != InstallationState.Applying));
                }

                return this._closeCommand;
            }
        }

        ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                if (this._cancelCommand == null)
                {
                    // Available only while applying. If the running package allows it, the user is
                    // prompted at once and the answer goes into Canceled, under the same lock the
                    // progress callbacks take. Otherwise CancelPending defers the prompt to the
                    // next ExecutePackageBegin.
                    this._cancelCommand = new RelayCommand(
                        param =>
                        {
                            if (this._canCancelDuringApply)
                            {
                                lock (this)
                                {
                                    this.Canceled = PromptCancel();
                                }
                            }
                            else
                            {
                                this.CancelPending = true;
                            }
                        },
                        param => (this._state == InstallationState.Applying));
                }

                return this._cancelCommand;
            }
        }

        /// <summary>
        /// Shows a Yes/No box and returns true for Yes. Called off the UI thread, it re-invokes
        /// itself synchronously on the view's dispatcher, so the calling engine thread waits until
        /// the user answers.
        /// </summary>
        bool PromptCancel()
        {
            if (Ets4Setup.View.Dispatcher.CheckAccess())
            {
                return (MessageBoxResult.Yes == MessageBox.Show(Ets4Setup.View, Resources.PromptCancel, Resources.MessageBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Question));
            }
            else
            {
                // ReSharper disable AccessToModifiedClosure
                return Ets4Setup.View.Dispatcher.Invoke(new Func<bool>(this.PromptCancel));
                // ReSharper restore AccessToModifiedClosure
            }
        }

        ICommand _rebootCommand;
        public ICommand RebootCommand
        {
            get
            {
                if (_rebootCommand == null)
                {
                    // Casts the bootstrapper to Ets4Setup to reach Reboot; enabled only in
                    // RebootRequired.
                    _rebootCommand = new RelayCommand(
                        param => ((Ets4Setup)Ets4Setup.Model.Bootstrapper).Reboot(),
                        param => (this.State == InstallationState.RebootRequired));
                }

                return _rebootCommand;
            }
        }

        ICommand _installCommand;
        public ICommand InstallCommand
        {
            get
            {
                if (_installCommand == null)
                {
                    // Plans an install only after the EULA step has reached EulaAccepted.
                    _installCommand = new RelayCommand(
                        param => this.Plan(LaunchAction.Install),
                        param => (this._state == InstallationState.EulaAccepted));
                }
                return _installCommand;
            }
        }

        public Visibility InstallButtonVisibility
        {
            get
            {
                return (this._state == InstallationState.EulaAccepted) ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        ICommand _repairCommand;
        public ICommand RepairCommand
        {
            get
            {
                if (_repairCommand == null)
                {
                    // Enabled only in DetectedPresent with neither Upgrade nor Downgrade set; it
                    // plans a repair of the installed product.
                    _repairCommand = new RelayCommand(
                        param => this.Plan(LaunchAction.Repair),
                        param => (this._state == InstallationState.DetectedPresent) && !this.Upgrade && !Downgrade);
                }

                return _repairCommand;
            }
        }

        public Visibility RepairButtonVisibility
        {
            get { return (this._state == InstallationState.DetectedPresent) ? Visibility.Visible : Visibility.Collapsed; }
        }

        ICommand _uninstallCommand;
        public ICommand UninstallCommand
        {
            get
            {
                if (_uninstallCommand == null)
                {
                    // Depends on Installed from detection rather than on one state, so it stays
                    // enabled in every state except Applying once the ETS4 package is found
                    // present.
                    _uninstallCommand = new RelayCommand(
                        param => Plan(LaunchAction.Uninstall),
                        param => (this.Installed && (this.State != InstallationState.Applying)));
                }

                return _uninstallCommand;
            }
        }

        public Visibility UninstallButtonVisibility
        {
            get { return (this.Installed) ? Visibility.Visible : Visibility.Collapsed; }
        }

        ICommand _tryAgainCommand;
        public ICommand TryAgainCommand
        {
            get
            {
                if (this._tryAgainCommand == null)
                {
                    // Plans the last action again after a failure, starting again from Plan and
                    // PlanComplete.
                    this._tryAgainCommand = new RelayCommand(
                        param => this.Plan(this._plannedAction),
                        param => (this._state == InstallationState.Failed));
                }

                return this._tryAgainCommand;
            }
        }

        /// <summary>
        /// Also notifies Title and the three button visibilities, because they are computed from
        /// _state and would otherwise not update.
        /// </summary>
        public InstallationState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged("State");
                    OnPropertyChanged("Title");
                    OnPropertyChanged("InstallButtonVisibility");
                    OnPropertyChanged("RepairButtonVisibility");
                    OnPropertyChanged("UninstallButtonVisibility");

                    // The engine sets State on its own thread, whose dispatcher never runs, so
                    // the requery is posted to the window's dispatcher.
                    Ets4Setup.View.Dispatcher.BeginInvoke((Action)CommandManager.InvalidateRequerySuggested);
                }
            }
        }

        /// <summary>
        /// Maps _state to a resource string, also using _plannedAction for Applying, Applied and
        /// Failed. For example, Failed with _canceled true gives InstallationStateCanceled whatever
        /// the action was, and Failed with no plan attempted, such as after a failed detect, gives
        /// the fixed text "Unexpected failure". States without a case, RebootRequired among them,
        /// get the default text.
        /// </summary>
        public string Title
        {
            get
            {
                string result = null;
                switch (this._state)
                {
                    case InstallationState.Initializing:
                        result = Resources.InstallationStateTitleInitializing;
                        break;

                    case InstallationState.DetectedPresent:
                        result = Resources.InstallationStateTitleDetectedPresent;
                        break;

                    case InstallationState.DetectedDifferentVersion:
                        result = Resources.InstallationStateTitleDetectedNewer;
                        break;

                    case InstallationState.DetectedAbsent:
                    case InstallationState.EulaAccepted:
                        result = Resources.InstallationStateTitleDetectedAbsent;
                        break;

                    case InstallationState.Applying:
                        switch (this._plannedAction)
                        {
                            case LaunchAction.Install:
                                result = Resources.InstallationStateTitleApplyingInstall;
                                break;

                            case LaunchAction.Repair:
                                result = Resources.InstallationStateTitleApplyingRepair;
                                break;

                            case LaunchAction.Uninstall:
                                result = Resources.InstallationStateTitleApplyingUninstall;
                                break;

                            default:
                                result = "Unexpected action state";
                                break;
                        }
                        break;

                    case InstallationState.Applied:
                        switch (this._plannedAction)
                        {
                            case LaunchAction.Install:
                                result = Resources.InstallationStateTitleAppliedInstall;
                                break;

                            case LaunchAction.Repair:
                                result = Resources.InstallationStateTitleAppliedRepair;
                                break;

                            case LaunchAction.Uninstall:
                                result = Resources.InstallationStateTitleAppliedUninstall;
                                break;

                            default:
                                result = "Unexpected action state";
                                break;
                        }
                        break;

                    case InstallationState.Failed:
                        if (this._canceled)
                        {
                            result = Resources.InstallationStateCanceled;
                        }
                        else if (this._planAttempted)
                        {
                            switch (this._plannedAction)
                            {
                                case LaunchAction.Install:
                                    result = Resources.InstallationStateTitleFailedInstall;
                                    break;

                                case LaunchAction.Repair:
                                    result = Resources.InstallationStateTitleFailedRepair;
                                    break;

                                case LaunchAction.Uninstall:
                                    result = Resources.InstallationStateTitleFailedUninstall;
                                    break;

                                default:
                                    result = "Unexpected action state";
                                    break;
                            }
                        }
                        else
                        {
                            result = "Unexpected failure";
                        }
                        break;

                    default:
                        result = "Unknown view model state";
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// Unlike the other properties, notifies on every set, even when the text is unchanged.
        /// </summary>
        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                OnPropertyChanged("ErrorText");
            }
        }

        /// <summary>
        /// Starts a run. If the launch checks fail, it records status 1 and Failed, keeps any
        /// specific ErrorText the checks set (falling back to a general one), and closes the window
        /// in Full or Passive display. Otherwise it clears Canceled and asks the engine to detect,
        /// which fires the detect handlers below.
        /// </summary>
        public void Refresh()
        {
            if (!VerifyLaunchConditions())
            {
                this.ApplyCompleteStatus = 1;
                this.State = InstallationState.Failed;
                if (string.IsNullOrEmpty(this.ErrorText))
                {
                    this.ErrorText = Resources.LaunchConditionsFail_General;
                }
                if (Ets4Setup.Model.Command.Display == Display.Full || Ets4Setup.Model.Command.Display == Display.Passive)
                {
                    // The synchronous Invoke makes a caller on another thread wait until the
                    // window has closed.
                    Ets4Setup.View.Dispatcher.Invoke((Action)delegate {
                        Ets4Setup.View.Close();
                    });
                }
            }
            else
            {
                this.Canceled = false;
                Ets4Setup.Model.Engine.Detect();
            }
        }

        /// <summary>
        /// Runs only the OS check and returns its result; a failure leaves any ErrorText that check
        /// set.
        /// </summary>
        bool VerifyLaunchConditions()
        {
            if (!VerifyOSVersion()) return false;

            return true;
        }

        /// <summary>
        /// Accepts only NT 5.1, 5.2, 6.0 and 6.1, each with a minimum service pack; any other
        /// major.minor pair, 6.2 or 10.0 included, sets the unsupported-OS text and fails. For
        /// example, a 6.1 workstation with wServicePackMajor 0 fails VerifyServicePack with
        /// "Windows 7 Service Pack 1" in the message.
        /// </summary>
        bool VerifyOSVersion()
        {
            var osVersionInfo = new OSVERSIONINFOEX();
            osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            // A false return leaves ErrorText untouched, so Refresh falls back to the general
            // launch-condition text.
            if (!GetVersionEx(ref osVersionInfo))
            {
                return false;
            }

            // Windows XP x86
            if (osVersionInfo.dwMajorVersion == 5 && // 5.1.2600
                osVersionInfo.dwMinorVersion == 1)
            {
                if (!VerifyServicePack(osVersionInfo, 3, "Windows XP")) return false;
                return true;
            }
            // Windows XP x64 / Server 2003
            else if (osVersionInfo.dwMajorVersion == 5 && // 5.2.3790
                     osVersionInfo.dwMinorVersion == 2)
            {
                // Version 5.2 covers both the 64-bit XP workstation and the 2003 servers. A
                // workstation product type on a 64-bit OS picks XP x64, then the R2 metric splits
                // the servers. All three branches require Service Pack 2; only the name in the
                // message differs.
                if (osVersionInfo.wProductType == VER_NT_WORKSTATION && Environment.Is64BitOperatingSystem)
                {
                    if (!VerifyServicePack(osVersionInfo, 2, "Windows XP x64")) return false;
                    return true;
                }
                else if (GetSystemMetrics(SM_SERVERR2) != 0) // Windows Server 2003 R2
                {
                    if (!VerifyServicePack(osVersionInfo, 2, "Windows Server 2003 R2")) return false;
                    return true;
                }
                else // Windows Server 2003
                {
                    if (!VerifyServicePack(osVersionInfo, 2, "Windows Server 2003")) return false;
                    return true;
                }
            }
            // Windows Vista / Server 2008
            else if (osVersionInfo.dwMajorVersion == 6 && // x.0.x
                     osVersionInfo.dwMinorVersion == 0)
            {
                // The product type separates client from server; both need Service Pack 2.
                if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                {
                    if (!VerifyServicePack(osVersionInfo, 2, "Windows Vista")) return false;
                    return true;
                }
                else // Windows Server 2008
                {
                    if (!VerifyServicePack(osVersionInfo, 2, "Windows Server 2008")) return false;
                    return true;
                }
            }
            // Windows 7 / Server 2008 R2
            else if (osVersionInfo.dwMajorVersion == 6 && // x.1.x
                     osVersionInfo.dwMinorVersion == 1)
            {
                // The product type separates client from server; both need Service Pack 1.
                if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                {
                    if (!VerifyServicePack(osVersionInfo, 1, "Windows 7")) return false;
                    return true;
                }
                else // Windows Server 2008 R2
                {
                    if (!VerifyServicePack(osVersionInfo, 1, "Windows Server 2008 R2")) return false;
                    return true;
                }
            }

            // Unknown operating system.
            this.ErrorText = Resources.LaunchConditionsFail_UnsupportedOS;
            return false;
        }

        /// <summary>
        /// Compares only the major service pack number. For example, minSp 3 with osName "Windows
        /// XP" on a machine with SP2 sets ErrorText from the LaunchConditionsFail_SP format, with
        /// "Windows XP Service Pack 3" as its argument, and returns false.
        /// </summary>
        private bool VerifyServicePack(OSVERSIONINFOEX osVersionInfo, short minSp, [Localizable(false)] string osName)
        {
            if (osVersionInfo.wServicePackMajor < minSp)
            {
                this.ErrorText = string.Format(Resources.LaunchConditionsFail_SP, osName + " Service Pack " + minSp);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts msi.dll version 4.5 or later, meaning a major above 4, or major 4 with minor at
        /// least 5. For example, 5.0 passes the first branch, 4.5 the second, and 3.1 falls
        /// through, sets the MSI-version text and returns false.
        /// </summary>
        bool VerifyInstallerVersion()
        {
            var info = new DLLVERSIONINFO();
            info.cbSize = Marshal.SizeOf(typeof(DLLVERSIONINFO));

            MsiDllGetVersion(ref info);

            if (info.dwMajorVersion > 4)
            {
                return true;
            }
            else if ((4 == info.dwMajorVersion) && (5 <= info.dwMinorVersion))
            {
                return true;
            }
            else
            {
                this.ErrorText = Resources.LaunchConditionsFail_MsiVersion;
            }

            return false;
        }

        /// <summary>
        /// Opens License.rtf from the running assembly's directory through Ets4Setup.LaunchUrl;
        /// does nothing when the directory can't be resolved.
        /// </summary>
        void LaunchLicense()
        {
            var exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (exeDirectory != null) Ets4Setup.LaunchUrl(Path.Combine(exeDirectory, "License.rtf"));
        }

        /// <summary>
        /// Records the action for Title, TryAgainCommand and the execute handlers, and marks a plan
        /// as attempted. It also captures the window handle that PlanComplete passes to Apply, and
        /// clears Canceled so that a retry after a cancel isn't cancelled at once. Engine.Plan
        /// reports back through PlanPackageBegin and PlanComplete.
        /// </summary>
        void Plan(LaunchAction action)
        {
            this._planAttempted = true;
            this._plannedAction = action;

            // Reading the handle needs the view's thread; the automatic callers in DetectComplete
            // reach Plan through the dispatcher for that reason.
            this._hwnd = Ets4Setup.View == null ? IntPtr.Zero : new WindowInteropHelper(Ets4Setup.View).Handle;
            this.Canceled = false;
            
            Ets4Setup.Model.Engine.Plan(this._plannedAction);
        }

        /// <summary>
        /// Resets the state to Initializing and forgets any earlier plan, so Title stops reporting
        /// that plan's failure.
        /// </summary>
        void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            this.State = InstallationState.Initializing;
            this._planAttempted = false;
        }

        /// <summary>
        /// Reacts only to the fixed product code. Detection only ever sets Downgrade or Upgrade to
        /// true; other related operations leave both as they are.
        /// </summary>
        void DetectedRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            if (e.ProductCode.Equals(Ets40ProductCode, StringComparison.OrdinalIgnoreCase))
            {
                if (e.Operation == RelatedOperation.Downgrade)
                {
                    this.Downgrade = true;
                }
                else if (e.Operation == RelatedOperation.MajorUpgrade || e.Operation == RelatedOperation.MinorUpdate)
                {
                    this.Upgrade = true;
                }
            }
        }

        /// <summary>
        /// Adds only packages that IsPackageApplicable accepts, so the list shows just the ones
        /// meant for this machine. The package with id ETS4 decides Installed, which is true only
        /// when its state is Present.
        /// </summary>
        void DetectedPackage(object sender, DetectPackageCompleteEventArgs e)
        {
            if (IsPackageApplicable(e.PackageId))
            {
                _packages.Add(new PackageInfo(e.PackageId, e.State));

                if (e.PackageId.Equals("ETS4", StringComparison.Ordinal))
                {
                    this.Installed = (e.State == PackageState.Present);
                }
            }
        }

        /// <summary>
        /// Logs every related MSI product before matching, then applies the same downgrade/upgrade
        /// rule as DetectedRelatedBundle.
        /// </summary>
        void DetectedRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            Ets4Setup.Model.Engine.Log(LogLevel.Standard, "DetectedRelatedMsiPackage: " + e.ProductCode + ", Version " + e.Version + ", Operation=" + e.Operation + ", " + (e.PerMachine ? "PerMachine" : "PerUser"));

            if (e.ProductCode.Equals(Ets40ProductCode, StringComparison.OrdinalIgnoreCase))
            {
                if (e.Operation == RelatedOperation.Downgrade)
                {
                    this.Downgrade = true;
                }
                else if (e.Operation == RelatedOperation.MajorUpgrade || e.Operation == RelatedOperation.MinorUpdate)
                {
                    this.Upgrade = true;
                }
            }
        }

        /// <summary>
        /// Filters prerequisite packages by this machine's OS version and bitness, with the id
        /// prefix choosing the rule group. Any id that no case matches, in any group, counts as
        /// applicable. For example, on 64-bit 5.2 MsiS2003x64 is true and MsiS2003x86 false, and
        /// Netfx4Full_de is true only when the installed UI culture name starts with "de-", as
        /// de-DE does.
        /// </summary>
        bool IsPackageApplicable(string packageId)
        {
            if (packageId.StartsWith("Msi", StringComparison.Ordinal)) // any Msi packages, depending on OS platform+arch.
            {
                switch (packageId)
                {
                    case "MsiXP":
                        return (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 1);
                    case "MsiS2003x86":
                        return (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2 && !Environment.Is64BitOperatingSystem);
                    case "MsiS2003x64":
                        return (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2 && Environment.Is64BitOperatingSystem);
                    case "Msix86":
                        return (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor == 0 && !Environment.Is64BitOperatingSystem);
                    case "Msix64":
                        return (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor == 0 && Environment.Is64BitOperatingSystem);
                }
                // An unrecognised Msi id is kept; unmatched ids in the other groups reach the
                // final return true instead.
                return true; // unknown
            }
            else if (packageId.StartsWith("Netfx2", StringComparison.Ordinal)) {
                switch (packageId)
                {
                    case "Netfx2x86":
                        return !Environment.Is64BitOperatingSystem;
                    case "Netfx2x64":
                        return Environment.Is64BitOperatingSystem;
                }
            }
            else if (packageId.StartsWith("Netfx4", StringComparison.Ordinal)) {
                switch (packageId)
                {
                    case "Netfx4Full":
                        return true;
                    case "Netfx4Full_de":
                        return CultureInfo.InstalledUICulture.Name.StartsWith("de-", StringComparison.Ordinal);
                }
            }
            else if (packageId.StartsWith("Sqlncli", StringComparison.Ordinal)) {
                switch (packageId)
                {
                    case "Sqlncli":
                        return !Environment.Is64BitOperatingSystem;
                    case "Sqlncli_x64":
                        return Environment.Is64BitOperatingSystem;
                }
            }

            return true;
        }

        /// <summary>
        /// A requested uninstall is planned at once, whatever detection found. Otherwise, after a
        /// successful detect the first match wins: a different version, then installed, then the
        /// display level. Full or Passive skips to EulaAccepted and plans an install, while any
        /// other display level stops at DetectedAbsent for the EULA page. A failed detect sets
        /// Failed.
        /// </summary>
        void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            if (LaunchAction.Uninstall == Ets4Setup.Model.Command.Action)
            {
                // Plan runs on the UI thread while the engine thread waits on the synchronous
                // Invoke.
                Ets4Setup.View.Dispatcher.Invoke((Action)delegate {
                    this.Plan(LaunchAction.Uninstall);
                });
            }
            else if (Hresult.Succeeded(e.Status))
            {
                if (this.Downgrade || this.Upgrade)
                {
                    this.State = InstallationState.DetectedDifferentVersion;
                    this.ErrorText = Resources.HintDifferentVersion;
                }
                else if (this.Installed)
                {
                    this.State = InstallationState.DetectedPresent;
                }
                else if (Ets4Setup.Model.Command.Display == Display.Full || Ets4Setup.Model.Command.Display == Display.Passive)
                {
                    this.State = InstallationState.EulaAccepted; // legacy install UI jumps to the "right" page depending on the "legacy" display level, we don't need the EULA if passive install.
                    Ets4Setup.View.Dispatcher.Invoke((Action)delegate {
                        this.Plan(LaunchAction.Install); // request a plan immediately for newly installing.
                    });
                }
                else
                {
                    this.State = InstallationState.DetectedAbsent;
                }
            }
            else // something bad happened while detecting.
            {
                this.State = InstallationState.Failed;
            }

            Ets4Setup.Model.Engine.Log(LogLevel.Standard, "DetectComplete, resulting state: " + this.State);
        }

        /// <summary>
        /// Setting the requested state to None keeps the package named by the engine variable
        /// MbaNetfxPackageId out of the plan. The ordinal comparison means the id must match
        /// exactly.
        /// </summary>
        void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // Use WiX burn file verification since we have MSIs with embedded cabinets, no need for bootstrapper to perform double work.
            if (e.PackageId.Equals(Ets4Setup.Model.Engine.StringVariables["MbaNetfxPackageId"], StringComparison.Ordinal))
            {
                e.State = RequestState.None;
            }
        }

        /// <summary>
        /// On success, moves to Applying and starts Apply with the handle Plan captured. On
        /// failure, goes straight to Failed, leaving _planAttempted set so Title names the failed
        /// action.
        /// </summary>
        void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (Hresult.Succeeded(e.Status))
            {
                this.State = InstallationState.Applying;
                Ets4Setup.Model.Engine.Apply(this._hwnd);
            }
            else
            {
                this.State = InstallationState.Failed;
            }
        }

        /// <summary>
        /// Each apply starts with a fresh retry count for every package and container in
        /// ResolveSource.
        /// </summary>
        void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            this._downloadRetries.Clear();
        }

        /// <summary>
        /// The progress callbacks share one pattern: publish the percentage, then answer Cancel
        /// once Canceled is set. The lock keeps the read in step with the cancel command writing
        /// Canceled.
        /// </summary>
        void ApplyProgress(object sender, ProgressEventArgs e)
        {
            lock (this)
            {
                this.Progress = e.OverallPercentage;

                e.Result = this.Canceled ? Result.Cancel : Result.Ok;
            }
        }

        void ApplyCacheProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            lock (this)
            {
                this.CacheProgress = e.OverallPercentage;

                e.Result = this.Canceled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Runs before each package. A deferred cancel request turns into a prompt here, between
        /// packages, and a cancel or a pending reboot stops the package by answering Cancel.
        /// Otherwise it marks the package as executing and records whether it may be cancelled
        /// while it runs.
        /// </summary>
        void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            // Prompts only if not already cancelled, and the user's answer replaces Canceled.
            if (this.CancelPending && !this._canceled)
            {
                this.CancelPending = false;
                this.Canceled = PromptCancel();
            }

            if (this.Canceled)
            {
                e.Result = Result.Cancel;
                return;
            }

            // ExecutePackageComplete sets RebootRequired when a package needs an immediate
            // restart; from then on every later package is refused.
            if (this.State == InstallationState.RebootRequired)
            {
                e.Result = Result.Cancel;
                return;
            }

            // A package that is not in the list can't be cancelled, so cancelling is deferred to
            // CancelPending unless the package below says it allows it.
            this._canCancelDuringApply = false;

            // Looks up by exact PackageId, so a package filtered out during detection is not found
            // and leaves cancelling deferred.
            var package = this._packages.FirstOrDefault(p => p.PackageId == e.PackageId);
            if (null != package)
            {
                package.Uninstalling = (LaunchAction.Uninstall == this._plannedAction);
                package.Executing = true;
                this._canCancelDuringApply = package.CanCancel;
            }
        }

        /// <summary>
        /// Marks the package as no longer executing and sets Error from the HRESULT. On success its
        /// state becomes Absent for an uninstall and Present otherwise. If the package needs a
        /// restart and has RestartImmediately set, answering Cancel stops the apply and State
        /// becomes RebootRequired, which ApplyComplete then keeps.
        /// </summary>
        void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            var package = this._packages.FirstOrDefault(p => p.PackageId == e.PackageId);
            if (null != package)
            {
                package.Executing = false;
                package.Error = !Hresult.Succeeded(e.Status);

                if (!package.Error)
                {
                    if (this._plannedAction == LaunchAction.Uninstall)
                    {
                        package.State = PackageState.Absent;
                    }
                    else
                    {
                        package.State = PackageState.Present;
                    }

                    if (ApplyRestart.RestartRequired == e.Restart && package.RestartImmediately)
                    {
                        e.Result = Result.Cancel;
                        this.State = InstallationState.RebootRequired;
                    }
                }
            }
        }

        void ApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            lock (this)
            {
                this.ExecuteProgress = e.OverallPercentage;

                e.Result = this.Canceled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Works under the lock. If not already cancelled, error 1223 only marks Canceled and shows
        /// no message; any other error shows a message box on the UI thread, and the engine waits
        /// until it is dismissed. The reply is Cancel once cancelled, otherwise Ok.
        /// </summary>
        void ExecuteError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            lock (this)
            {
                if (!this.Canceled)
                {
                    const int ERROR_CANCELLED = 1223;
                    if (ERROR_CANCELLED == e.ErrorCode)
                    {
                        this.Canceled = true;
                    }
                    else
                    {
                        this.Message = e.ErrorMessage;

                        if (string.IsNullOrEmpty(this.Message))
                        {
                            // For example, ErrorCode 1603 lacks the high bit, so hr becomes
                            // 0x80070000 | 0x0643 = 0x80070643, and that HRESULT's system text
                            // becomes the message. A code with the high bit set is already an
                            // HRESULT and is used as is.
                            int hr = (0 != (e.ErrorCode & 0x80000000)) ? e.ErrorCode : unchecked((int)0x80070000 | (e.ErrorCode & 0xFFFF)); // Windows Installer errors use the standard 0x8007######
                            this.Message = Marshal.GetExceptionForHR(hr).Message;
                        }

                        Ets4Setup.View.Dispatcher.Invoke((Action)delegate {
                            MessageBox.Show(Ets4Setup.View, this.Message, Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                    }
                }

                e.Result = this.Canceled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Shows each MSI message as it arrives and passes the cancel answer back, as the progress
        /// callbacks do.
        /// </summary>
        void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            lock (this)
            {
                this.Message = e.Message;

                e.Result = this.Canceled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Counts requests per package or container, with TryGetValue leaving 0 for a new id. The
        /// first three requests that have a download source answer Download; later ones, or those
        /// without a source, answer Ok. For example, retries reads 0, 1 and 2 on the first three
        /// calls, giving Download each time, and the fourth call reads 3 and gives Ok.
        /// </summary>
        void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            int retries;
            this._downloadRetries.TryGetValue(e.PackageOrContainerId, out retries);
            this._downloadRetries[e.PackageOrContainerId] = retries + 1;

            e.Result = ((retries < 3) && !string.IsNullOrEmpty(e.DownloadSource)) ? Result.Download : Result.Ok;
        }

        /// <summary>
        /// Stores the HRESULT and restart need for callers to read after the run. It keeps
        /// RebootRequired, otherwise picks Applied or Failed from the status, and in Full or
        /// Passive display closes the window synchronously on the UI thread.
        /// </summary>
        void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            this.ApplyCompleteStatus = e.Status;
            this.ApplyRestartStatus = e.Restart;

            if (this.State != InstallationState.RebootRequired)
            {
                this.State = Hresult.Succeeded(e.Status) ? InstallationState.Applied : InstallationState.Failed;
            }

            if (Ets4Setup.Model.Command.Display == Display.Full || Ets4Setup.Model.Command.Display == Display.Passive)
            {
                Ets4Setup.View.Dispatcher.Invoke((Action)delegate {
                    Ets4Setup.View.Close();
                });
            }
        }

        /// <summary>
        /// Set by ApplyComplete, or to 1 by Refresh when the launch checks fail, and zero before
        /// either runs. As auto-properties, these raise no change notification.
        /// </summary>
        public int ApplyCompleteStatus { get; private set; }

        public ApplyRestart ApplyRestartStatus { get; private set; }
    }
}
