/*
 * Describes one bundle package for the setup UI: its id, install state, progress and error flags,
 * a display text and a status image path. The State, Executing, Uninstalling and Error setters
 * also raise a change for StateImage, which is derived from them. The constructor attaches an
 * optional serial-driver feature to the FalconRuntime package. It also gives the DongleDriver
 * package a default for InstallOptionalPackage, whose setter writes Install plus the id into the
 * engine's numeric variables. Defaults come from installoption switches on the bootstrapper
 * command line, and a GetVersionEx call identifies server editions of Windows.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Cyteza.Ets4.Setup
{
    public class PackageInfo : PropertyNotifyBase
    {
        #region Private Member

        /// <summary>
        /// IsServerOS compares wProductType with this value, and only an exact match counts as a
        /// server edition.
        /// </summary>
        private const int VER_NT_SERVER = 3;

        [System.ComponentModel.Localizable(false)]
        private readonly string _packageId;
        private PackageState _state;
        private bool _executing;
        private bool _uninstalling;
        private bool _error;
        private bool _installOptionalPackage;
        /// <summary>
        /// Null for every package except FalconRuntime, which gets one entry; HasOptionalFeatures
        /// and OptionalFeatures expose this directly.
        /// </summary>
        private readonly OptionalFeatureInfo[] _optionalFeatures;
        #endregion

        #region Constructor

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Not intended to be a complexity issue.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not intended to be a complexity issue.")]
        public PackageInfo([System.ComponentModel.Localizable(false)] string packageId, PackageState state)
        {
            _packageId = packageId;
            _state = state;
            _optionalFeatures = null;

            if (packageId == "FalconRuntime")
            {
                bool serialDriversChecked = false;
                // The serial-driver feature is editable, and can be preselected from the command
                // line, only on 32-bit non-server Windows. Elsewhere it is created locked and
                // unchecked.
                if (!Environment.Is64BitOperatingSystem && !IsServerOS)
                {
                    serialDriversChecked = GetOptionalInstallDefault("FalconSerialDrivers");
                }

                // Building the feature runs its Install setter, so the FalconSerialDrivers engine
                // variable is written as 1 or 0 as soon as this package is described.
                _optionalFeatures = new[]
                {
                    new OptionalFeatureInfo(
                        Properties.Resources.FalconRuntimeSerialDrivers, "FalconSerialDrivers",
                        !Environment.Is64BitOperatingSystem && !IsServerOS,
                        serialDriversChecked)
                };
            }

            if (IsOptionalPackage)
            {
                // A package already Present is kept selected, which writes InstallDongleDriver =
                // 1; otherwise the command line decides the default.
                if (state == PackageState.Present)
                {
                    InstallOptionalPackage = true;
                }
                else
                {
                    InstallOptionalPackage = GetOptionalInstallDefault(_packageId);
                }
            }
        }
        /// <summary>
        /// Declared without a CharSet, so the runtime binds to the ANSI export and marshals
        /// szCSDVersion as 128 single-byte characters.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);


        #endregion

        #region Private Properties

        /// <summary>
        /// Field order and widths mirror the native structure. Changing any of them moves the
        /// offset at which wProductType is read.
        /// </summary>
        private struct OSVERSIONINFOEX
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

        // Cannot use Environment.OSVersion.Version, because of manifest version rewrite
        // Since we use a PInvoke, no point to use dynamic import
        private static bool IsServerOS
        {
            get
            {
                OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();
                // GetVersionEx reads this size to tell which structure layout it was given, so it
                // must be the marshaled size, not the managed one.
                osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof (OSVERSIONINFOEX)); // Mandatory

                // A failed call is treated as a non-server system.
                if (!GetVersionEx(ref osVersionInfo))
                    return false;

                return osVersionInfo.wProductType == VER_NT_SERVER;
            }
        }

        #endregion

        #region Private Methods

        [SuppressMessage("Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes", Justification = "Solely used internally.")]
        private static bool GetOptionalInstallDefault([SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Diagnostics.Debug.Assert", Justification = "Not intended to be a realibility issue.")] [System.ComponentModel.Localizable(false)] string name)
        {
            // Reads the shared model, so Ets4Setup.Model must be assigned before any PackageInfo
            // is built.
            var command = Ets4Setup.Model.Command;

            if (string.IsNullOrEmpty(command.CommandLine))
            {
                return false; // If there is no command line, this must a regular installation
            }
            // the commandline contains the installoption with that name and the value true
            var result = command.CommandLine.Contains("-installoption:" + name);

            // or maybe a 'nice' one have a look
            if (!result)
            {
                // Contains is a case-sensitive substring test. No value after the name is read,
                // and any longer option starting with the same name also matches.
                result = (command.CommandLine.Contains("/installoption:" + name));
            }

            return result;
        }

        #endregion

        #region Public Properties

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Windows.MessageBox.Show(System.String)", Justification = "Very unlikely string to be localized. Only valid for English bootstrappers.")]
        public string PackageId
        {
            get { return _packageId; }
        }

        public PackageState State
        {
            get { return _state; }
            set
            {
                _state = value;
                OnPropertyChanged("State");
                // StateImage depends on State, so both notifications are raised.
                OnPropertyChanged("StateImage");
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.EndsWith(System.String)", Justification = "Very unlikely string to be culture-sensitive. Only valid for English bootstrappers.")]
        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.StartsWith(System.String)", Justification = "Very unlikely string to be culture-sensitive. Only valid for English bootstrappers.")]
        public string Text
        {
            get
            {
                // The tests run in order and the first match wins. The exact Netfx4Full check
                // comes before the Netfx4Full_ prefix, so the base package and its language packs
                // get different texts.
                if (_packageId.StartsWith("Msi"))
                {
                    return Properties.Resources.PackageInfo_Text_Windows_Installer;
                }
                if (_packageId.StartsWith("Netfx2"))
                {
                    return Properties.Resources.PackageInfo_Text__NET_Framework_2;
                }
                if (_packageId == "Netfx4Full")
                {
                    return Properties.Resources.PackageInfo_Text__NET_Framework_4;
                }
                if (_packageId.StartsWith("Netfx4Full_")) // netfx4 langpacks
                {
                    return Properties.Resources.PackageInfo_Text__NET_Framework_4_Language_Pack;
                }
                if (_packageId == "Ets4SqlServerSetup")
                {
                    return Properties.Resources.PackageInfo_Text_Microsoft_SQL_Server_2008_R2;
                }
                if (_packageId == "ETS4AdditionalRuntime")
                {
                    return Properties.Resources.PackageInfo_Text_ETS4_Additional_Runtime_Components;
                }
                if (_packageId.StartsWith("Sqlncli")) // sql native client only
                {
                    return Properties.Resources.PackageInfo_Text_SQL_Server_Client;
                }
                if (_packageId.StartsWith("vs90_piaredist")) // vs90_piaredist only
                {
                    return Properties.Resources.PackageInfo_Text_VS90_PiaRedist;
                }
                if (_packageId == "DongleDriver")
                {
                    return Properties.Resources.PackageInfo_Text_Dongle_Driver;
                }
                if (_packageId == "FalconRuntime")
                {
                    return Properties.Resources.PackageInfo_Text_Falcon_Runtime;
                }
                if (_packageId == "ETS4")
                {
                    // FriendlyVersion and Version are passed as format arguments 0 and 1 of the
                    // resource string.
                    return string.Format(Properties.Resources.PackageInfo_Text_ETS4, Ets4Setup.Model.FriendlyVersion, Ets4Setup.Model.Version); 
                }

                // Any id not listed above is shown as is.
                return _packageId;
            }
        }

        public bool CanCancel
        {
            get { return false; }
        }

        public string StateImage
        {
            get
            {
                // Executing outranks Error, which outranks State, so a package with both flags set
                // shows the installing image.
                if (Executing)
                {
                    return "resources/Installing.png";
                }
                if (Error)
                {
                    return "resources/Error.png";
                }
                switch (_state)
                {
                    case PackageState.Absent:
                    case PackageState.Obsolete:
                        return "resources/Absent.png";
                    case PackageState.Present:
                        return "resources/Installed.png";
                    // Any other state yields null, so no image path is supplied.
                    default:
                        return null;
                }
            }
        }

        public bool Executing
        {
            get { return _executing; }
            set
            {
                _executing = value;
                OnPropertyChanged("Executing");
                OnPropertyChanged("StateImage");
            }
        }

        public bool Uninstalling
        {
            get { return _uninstalling; }
            set
            {
                _uninstalling = value;
                OnPropertyChanged("Uninstalling");
                OnPropertyChanged("StateImage");
            }
        }

        public bool Error
        {
            get { return _error; }
            set
            {
                _error = value;
                OnPropertyChanged("Error");
                OnPropertyChanged("StateImage");
            }
        }

        public bool IsOptionalPackage
        {
            get { return _packageId == "DongleDriver"; }
        }

        public bool InstallOptionalPackage
        {
            get { return _installOptionalPackage; }
            set
            {
                _installOptionalPackage = value;
                OnPropertyChanged("InstallOptionalPackage");
                // For the DongleDriver package, a true value sets the engine variable
                // InstallDongleDriver to 1.
                Ets4Setup.Model.Bootstrapper.Engine.NumericVariables["Install" + _packageId] =
                    value ? 1 : 0;
            }
        }

        public bool HasOptionalFeatures
        {
            get { return (_optionalFeatures != null); }
        }

        public IEnumerable<OptionalFeatureInfo> OptionalFeatures
        {
            // Null when HasOptionalFeatures is false, so callers that enumerate it must check that
            // first.
            get { return _optionalFeatures; }
        }

        public bool RestartImmediately

        {
            get { return (_packageId.StartsWith("Msi")); }
        }

        #endregion

        public override string ToString()
        {
            // Yields id=state, for example ETS4=Present.
            return string.Format("{0}={1}", _packageId, _state);
        }
    }
}
