/*
 * Runs as an installer component: on install and uninstall it launches a helper executable that
 * sits beside this assembly, passing it an action word, and turns the helper's exit code into
 * either success or a thrown exception. Both file paths are built from
 * Context.Parameters["assemblypath"], so Context must be set before either property is first read.
 * Each step appends a timestamped line to a log file in that same folder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Installer
{
    /// <summary>
    /// RunInstaller(true) marks this class so installer tools that scan the assembly by reflection
    /// will create and run it.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : System.Configuration.Install.Installer
    {
        private const string InstallerExe = "Installer.exe";
        private const string LogFileName = "NorvoVo.log";

        /// <summary>
        /// File name of this assembly: an assembly named Setup gives "Setup.dll"; both path
        /// properties swap it for a sibling file name.
        /// </summary>
        private static string CurrentAssemblyName =
            string.Format("{0}.dll", Assembly.GetExecutingAssembly().GetName().Name);

        private string installerPath;
        private string logPath;
        private string InstallerPath
        {
            get
            {
                if (string.IsNullOrEmpty(installerPath))
                {
                    var assemblyPath = Context.Parameters["assemblypath"];
                    // Replace swaps every occurrence of the dll name, so C:\App\Setup.dll becomes
                    // C:\App\Installer.exe; the result is cached after the first read.
                    installerPath = assemblyPath.Replace(CurrentAssemblyName, InstallerExe);
                }
                return installerPath;
            }
        }

        private string LogPath
        {
            get
            {
                if (string.IsNullOrEmpty(logPath))
                {
                    var assemblyPath = Context.Parameters["assemblypath"];
                    logPath = assemblyPath.Replace(CurrentAssemblyName, LogFileName);
                }
                return logPath;
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            // The base installer's own work runs before the helper is launched, so a helper
            // failure comes after the base steps.
            base.Install(stateSaver);

            LogIt(string.Format("reboot={0}", Context.Parameters["reboot"]));

            var action = "Preinstall";
            // "ReallySuppress" or its short form "R", in any letter case, adds "/manual", asking the
            // helper not to reboot.
            var reboot = Context.Parameters["reboot"];
            if (string.Compare(reboot, "ReallySuppress", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(reboot, "R", StringComparison.OrdinalIgnoreCase) == 0)
            {
                action = "/manual " + action;
            }

            doAction(action);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            doAction("Uninstall");
        }

        private void doAction(string action)
        {
            LogIt("Do action = " + action);
            var result = RunProcess(InstallerPath, action);
            LogIt(string.Format("Do action = {0} result = {1}", action, result.ToString()));
            // Exit code 1 means the helper failed, -1 that it could not be launched, and 2 that the
            // driver is already current; all throw so setup stops.
            if (result == 1 || result == -1)
            {
                throw new Exception(string.Format("{0} failed. Please refer to {1} for the error detail.", action, LogPath));
            }
            else if (result == 2)
            {
                throw new Exception("The system already has the latest driver installed. No changes have been made.");
            }
        }

        private int RunProcess(string cmd, string args)
        {
            try
            {
                using (Process process = new Process())
                {
                    // UseShellExecute must be false for output redirection to be allowed.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = cmd;
                    process.StartInfo.Arguments = args;
                    process.Start();
                    // Output is drained before WaitForExit so that a full output pipe cannot stall
                    // the helper while this side waits for it to end.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // ExitCode is read inside the using block, before the Process object is
                    // disposed.
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // A launch error is logged and reported as -1, which doAction treats as a failure.
                LogIt("Run Process Error: " + ex.ToString());
                return -1;
            }
        }

        private void LogIt(string message)
        {
            // Opened in append mode and closed after each message, so every line reaches the file
            // even if setup throws right afterwards.
            using (StreamWriter sw = new StreamWriter(LogPath, true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " [MSI] " + message);
            }
        }
    }
}
