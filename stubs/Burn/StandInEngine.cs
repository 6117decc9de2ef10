// Stand-in for the Burn engine, not the real one (Burn runs only on Windows). It keeps the
// variables in memory, reads its packages from a small text file and raises on the bootstrapper
// application, in Burn's order and on a thread of its own, the calls that detect, plan and apply
// make; Apply writes the packages' new states back to the file. Members that the application
// never calls throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class StandInEngine : IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        // HRESULT of ERROR_INSTALL_USEREXIT, Burn's status for a cancelled apply.
        private const int E_USEREXIT = unchecked((int)0x80070642);

        /// <summary>
        /// A "Package id state [error code | restart]" line of the list.
        /// </summary>
        private class Package
        {
            public int Line;
            public string[] Words;

            public string Id { get { return Words[1]; } }

            public PackageState State
            {
                get { return (PackageState)Enum.Parse(typeof(PackageState), Words[2]); }
                set { Words[2] = value.ToString(); }
            }

            public string Outcome { get { return Words.Length > 3 ? Words[3] : null; } }
        }

        private readonly string _listPath;
        private readonly string[] _lines;
        private readonly List<Package> _packages = new List<Package>();
        private readonly List<string[]> _related = new List<string[]>();
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        private readonly Dictionary<string, long> _numeric = new Dictionary<string, long>();
        private List<Package> _planned = new List<Package>();
        private PackageState _target;

        public StandInEngine(string listPath)
        {
            _listPath = listPath;
            _lines = File.ReadAllLines(listPath);
            for (int i = 0; i < _lines.Length; i++)
            {
                var words = _lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3)
                {
                    continue;
                }
                switch (words[0])
                {
                    case "Package":
                        _packages.Add(new Package { Line = i, Words = words });
                        break;
                    case "Related":
                        _related.Add(words);
                        break;
                    case "Variable":
                        _strings[words[1]] = words[2];
                        break;
                }
            }
        }

        public IBootstrapperApplication Application { get; set; }

        public ManualResetEvent Quitted { get; } = new ManualResetEvent(false);

        public int ExitCode { get; private set; }

        public void Detect(IntPtr hwndParent)
        {
            Run(() =>
            {
                Application.OnDetectBegin(_packages.Any(p => p.State == PackageState.Present), _packages.Count);
                foreach (var related in _related)
                {
                    var version = new Version(related[3]);
                    long packed = ((long)version.Major << 48) | ((long)version.Minor << 32) | ((long)version.Build << 16) | (long)version.Revision;
                    Application.OnDetectRelatedMsiPackage(related[1], related[2], true, packed, (RelatedOperation)Enum.Parse(typeof(RelatedOperation), related[4]));
                }
                foreach (var package in _packages)
                {
                    Application.OnDetectPackageComplete(package.Id, 0, package.State);
                }
                Application.OnDetectComplete(0);
            });
        }

        public void Plan(LaunchAction action)
        {
            Run(() =>
            {
                _target = action == LaunchAction.Uninstall ? PackageState.Absent : PackageState.Present;
                _planned = new List<Package>();
                Application.OnPlanBegin(_packages.Count);
                foreach (var package in _packages)
                {
                    var requested = action == LaunchAction.Uninstall ? RequestState.Absent : action == LaunchAction.Repair ? RequestState.Repair : RequestState.Present;
                    Application.OnPlanPackageBegin(package.Id, ref requested);

                    // A package whose Install<id> variable is 0 is not wanted; one already in the
                    // target state has nothing to do, unless it is repaired.
                    long install;
                    bool deselected;
                    lock (_numeric)
                    {
                        deselected = action != LaunchAction.Uninstall && _numeric.TryGetValue("Install" + package.Id, out install) && install == 0;
                    }
                    if (requested != RequestState.None && !deselected && (action == LaunchAction.Repair || package.State != _target))
                    {
                        _planned.Add(package);
                    }
                }
                Application.OnPlanComplete(0);
            });
        }

        public void Apply(IntPtr hwndParent)
        {
            Run(() =>
            {
                int status = 0;
                var restart = ApplyRestart.None;
                Application.OnApplyBegin();
                // The whole cache phase shrinks to this one progress call with null ids, where
                // Burn raises begin, acquire and complete callbacks for each package or container
                // it caches.
                if (Application.OnCacheAcquireProgress(null, null, 100, 100, 100) == Result.Cancel)
                {
                    status = E_USEREXIT;
                }
                for (int i = 0; i < _planned.Count && status == 0; i++)
                {
                    var package = _planned[i];
                    int overall = (i + 1) * 100 / _planned.Count;
                    if (Application.OnExecutePackageBegin(package.Id, true) == Result.Cancel
                        || Application.OnExecuteMsiMessage(package.Id, InstallMessage.ActionStart, 0, package.Id, 0, new string[0], 0) == Result.Cancel
                        || Application.OnExecuteProgress(package.Id, 100, overall) == Result.Cancel
                        || Application.OnProgress(100, overall) == Result.Cancel)
                    {
                        status = E_USEREXIT;
                        break;
                    }

                    int hr = 0;
                    int errorCode;
                    var packageRestart = package.Outcome == "restart" ? ApplyRestart.RestartRequired : ApplyRestart.None;
                    if (int.TryParse(package.Outcome, out errorCode))
                    {
                        Application.OnError(ErrorType.ExePackage, package.Id, errorCode, null, 0, 0, new string[0], 0);
                        hr = unchecked((int)0x80070000) | (errorCode & 0xFFFF);
                        status = hr;
                    }
                    else
                    {
                        package.State = _target;
                        _lines[package.Line] = string.Join(" ", package.Words);
                    }
                    if (packageRestart == ApplyRestart.RestartRequired)
                    {
                        restart = ApplyRestart.RestartRequired;
                    }
                    if (Application.OnExecutePackageComplete(package.Id, hr, packageRestart, 0) == Result.Cancel && status == 0)
                    {
                        status = E_USEREXIT;
                    }
                }
                File.WriteAllLines(_listPath, _lines);
                Application.OnApplyComplete(status, restart);
            });
        }

        /// <summary>
        /// Only names from the list file's Variable lines are found here, while Burn also answers
        /// for its built-in variables.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if (!_strings.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            // The caller's buffer must hold the value and its terminating null.
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            return 0;
        }

        /// <summary>
        /// Numeric values go into a store of their own here, so GetVariableString never finds them;
        /// Burn keeps a single set of variables, in which a numeric variable can also be read as a
        /// string.
        /// </summary>
        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            lock (_numeric)
            {
                _numeric[wzVariable] = llValue;
            }
        }

        /// <summary>
        /// Messages go to the console here, where Burn writes them into its log file.
        /// </summary>
        public void Log(LogLevel level, string wzMessage)
        {
            Console.WriteLine("[{0}] {1}", level, wzMessage);
        }

        /// <summary>
        /// Does nothing in this stub, while Burn closes the splash screen it showed at launch.
        /// </summary>
        public void CloseSplashScreen()
        {
        }

        public void Quit(int dwExitCode)
        {
            ExitCode = dwExitCode;
            Quitted.Set();
        }

        private static void Run(Action work)
        {
            new Thread(() => work()) { IsBackground = true }.Start();
        }

        #region Not called by the bootstrapper application

        public void GetPackageCount(out int pcPackages) { throw new NotImplementedException(); }
        public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotImplementedException(); }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotImplementedException(); }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void SetVariableString(string wzVariable, IntPtr wzValue) { throw new NotImplementedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }

        #endregion
    }
}
