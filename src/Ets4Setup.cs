/*
 * Hosts the custom bootstrapper UI. Run builds the shared Model, then the root view model and
 * window, refreshes the state, and blocks in the window's message loop until the window closes.
 * After that it turns the installation view model's final state into the exit code passed to
 * Engine.Quit. The static Model and View are assigned in Run and read by LaunchUrl, Reboot and the
 * other view classes, so those cannot work before Run has set them. Reboot uses the Win32 imports
 * to enable the shutdown privilege and restart the machine.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Cyteza.Ets4.Setup
{
    /// <summary>
    /// Installation progress states; Run treats Applied and Failed specially, and every other final
    /// state yields exit code -1.
    /// </summary>
    public enum InstallationState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedDifferentVersion,
        EulaAccepted,
        Applying,
        Applied,
        Failed,
        RebootRequired,
    }

    public class Ets4Setup : BootstrapperApplication
    {
        /// <summary>
        /// Set at the start of Run and null until then; the view and view models reach the engine
        /// and command line through it.
        /// </summary>
        public static Model Model { get; private set; }
        public static RootView View { get; private set; }

        #region Reboot
        // Windows API code for shutdown
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern Boolean OpenProcessToken(IntPtr h, Int32 acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern Boolean LookupPrivilegeValue(String host, String name, ref Int64 pluid);

        /// <summary>
        /// Mirrors a TOKEN_PRIVILEGES block holding one privilege: Count is 1, Luid is filled by
        /// LookupPrivilegeValue and Attr is SE_PRIVILEGE_ENABLED. Pack = 1 stops the Int64 from
        /// being padded out to offset 8, so it sits directly after Count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public Int32 Count;
            public Int64 Luid;
            public Int32 Attr;
        }

        internal const Int32 SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const Int32 TOKEN_QUERY = 0x00000008;
        internal const Int32 TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const String SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const Int32 EWX_LOGOFF = 0x00000000;
        internal const Int32 EWX_SHUTDOWN = 0x00000001;
        internal const Int32 EWX_REBOOT = 0x00000002;
        internal const Int32 EWX_FORCE = 0x00000004;
        internal const Int32 EWX_POWEROFF = 0x00000008;
        internal const Int32 EWX_FORCEIFHUNG = 0x00000010;

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern Boolean AdjustTokenPrivileges(IntPtr htok, Boolean disall, ref TokPriv1Luid newst, Int32 len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern Boolean ExitWindowsEx(Int32 flg, UInt32 rea);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool InitiateSystemShutdownEx(string lpMachineName, string lpMessage, uint dwTimeout, [MarshalAs(UnmanagedType.Bool)] bool bForceAppsClosed, [MarshalAs(UnmanagedType.Bool)] bool bRebootAfterShutdown, uint dwReason);
            // SHTDN_REASON_FLAG_PLANNED, SHTDN_REASON_MAJOR_APPLICATION, SHTDN_REASON_MINOR_INSTALLATION
        internal const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
        internal const uint SHTDN_REASON_MAJOR_APPLICATION = 0x00040000;
        internal const uint SHTDN_REASON_MINOR_INSTALLATION = 0x00000002;

        #endregion

        /// <summary>
        /// Starts the uri through the shell with the open verb, so the system's default handler for
        /// it is used. The previous cursor is restored in the finally block even when Start throws.
        /// </summary>
        public static void LaunchUrl(string uri)
        {
            Cursor oldCursor = View.Cursor;
            View.Cursor = Cursors.Wait;
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = uri;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.Verb = "open";
                process.Start();
            }
            finally
            {
                View.Cursor = oldCursor;
            }
        }

        protected override void Run()
        {
            // The view and view models read Ets4Setup.Model, so it must exist before they are
            // built.
            Model = new Model(this);

            var viewModel = new RootViewModel();
            View = new RootView(viewModel);
            viewModel.Refresh();
            // Blocks until the window closes and its dispatcher shuts down.
            View.Run();

            // Stays -1 when the run ends in a state other than Applied or Failed, such as when the
            // window is closed while State is DetectedAbsent.
            int rc = -1;
            if (viewModel.InstallationViewModel.State == InstallationState.Applied)
            {
                rc = 0;
                if (viewModel.InstallationViewModel.ApplyRestartStatus == ApplyRestart.RestartRequired)
                {
                    // 3010 = ERROR_SUCCESS_REBOOT_REQUIRED- The requested operation is successful. Changes not available until the system is rebooted.
                    rc = 3010;
                }
                else if (viewModel.InstallationViewModel.ApplyRestartStatus == ApplyRestart.RestartInitiated)
                {
                    // 1641 = ERROR_SUCCESS_REBOOT_INITIATED - The requested operation completed successfully. The system will be restarted so the changes can take effect.
                    rc = 1641;
                }
            }
            else if (viewModel.InstallationViewModel.State == InstallationState.Failed)
            {
                // A failed apply passes ApplyCompleteStatus through unchanged as the process exit
                // code.
                rc = viewModel.InstallationViewModel.ApplyCompleteStatus;
            }

            Engine.Quit(rc);
        }

        /// <summary>
        /// Enables SeShutdownPrivilege on this process's token, then asks Windows to restart at
        /// once (timeout 0) without forcing applications closed, giving a planned application
        /// installation as the reason. The privilege steps are skipped if opening the token or
        /// looking up the privilege fails. A failed shutdown request throws an exception built from
        /// the last Win32 error.
        /// </summary>
        public void Reboot()
        {
            IntPtr token = IntPtr.Zero;
            if (OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token))
            {
                TokPriv1Luid luid;
                luid.Count = 1;
                luid.Luid = 0L;
                luid.Attr = SE_PRIVILEGE_ENABLED;
                if (LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref luid.Luid))
                {
                    AdjustTokenPrivileges(token, false, ref luid, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }

            if (!InitiateSystemShutdownEx(null, null, 0, false, true, SHTDN_REASON_FLAG_PLANNED | SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_INSTALLATION))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            // Closing the window shuts down its dispatcher loop, and 1641 reports that a restart
            // was initiated.
            View.Close();
            Engine.Quit(1641);
        }
    }
}
