// Example host, not the real Burn: does the managed host's part on a machine without Burn. It
// builds the Command from its arguments, creates the bootstrapper application named in
// BootstrapperCore.config through BootstrapperApplicationFactory with the stand-in engine, starts
// it and exits with the code that the application hands to Quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var display = Display.Full;
            var action = LaunchAction.Install;
            var commandLine = new List<string>();
            foreach (var arg in args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case "/passive": display = Display.Passive; break;
                    case "/quiet": display = Display.None; break;
                    case "/uninstall": action = LaunchAction.Uninstall; break;
                    case "/repair": action = LaunchAction.Repair; break;
                    default: commandLine.Add(arg); break;
                }
            }

            // Command has no public setters: Burn hands it over from native code.
            object command = new Command();
            SetField(command, "display", display);
            SetField(command, "action", action);
            SetField(command, "wzCommandLine", string.Join(" ", commandLine));
            var boxed = (Command)command;

            var engine = new StandInEngine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages.txt"));
            engine.Application = new BootstrapperApplicationFactory().Create(engine, ref boxed);
            engine.Application.OnStartup();
            engine.Quitted.WaitOne();
            engine.Application.OnShutdown();
            return engine.ExitCode;
        }

        private static void SetField(object command, string name, object value)
        {
            typeof(Command).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, value);
        }
    }
}
