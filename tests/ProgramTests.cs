/*
 * Starts the built Installer.exe as a child process and checks its exit code along with the
 * service state, the registry, and the NorvoVo.log the helper writes in the test output folder.
 * The constructor removes the log so each test reads only its own run. Dispose removes the service
 * key and the test adapter's key. The constants are shared with the other test classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Installer;
using Installer.Helpers;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built Installer.exe as a process, as InstallerClass does.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        internal const string ServiceName = "SampleDriverService";
        internal const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
        internal static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvoVo.log");

        public ProgramTests()
        {
            File.Delete(LogPath);
        }

        public void Dispose()
        {
            Utils.DeleteRegKeyTreeIfExists(RegistryHive.LocalMachine, ServiceKey);
            Utils.DeleteRegKeyTreeIfExists(RegistryHive.LocalMachine, NetworkAdapterConfigurationTests.InterfaceKey);
        }

        private static int Run(string arguments)
        {
            // The exit code is read only after WaitForExit, so each run has finished before the
            // test inspects the registry or the log.
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe"), arguments) { UseShellExecute = false };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void PreinstallStartsTheServiceAndReappliesAStaticAdapter()
        {
            // A static adapter: EnableDHCP 0 plus a NameServer make Preinstall rewrite addresses,
            // gateways and DNS after the service starts.
            void Set(string valueName, object value) => RegistryArbiter.SetKeyValue(RegistryHive.LocalMachine, NetworkAdapterConfigurationTests.InterfaceKey, valueName, value);
            Set("MACAddress", NetworkAdapterConfigurationTests.MACAddress);
            Set("EnableDHCP", 0);
            Set("IPAddress", new[] { "192.0.2.10", "192.0.2.11" });
            Set("SubnetMask", new[] { "255.255.255.0", "255.255.255.0" });
            Set("DefaultGateway", new[] { "192.0.2.1", "192.0.2.2" });
            Set("NameServer", "192.0.2.53");

            Assert.Equal(0, Run("Preinstall"));

            Assert.Equal(ServiceControllerStatus.Running, new ServiceController(ServiceName).Status);
            string log = File.ReadAllText(LogPath);
            Assert.Contains("EnableStatic: IPAddress=192.0.2.10,192.0.2.11", log);
            Assert.Contains("SetGateways: DefaultIPGateway=192.0.2.1,192.0.2.2", log);
            Assert.Contains("SetDNSServerSearchOrder done.", log);
            // The values written back equal those set above, because they come from the snapshot
            // taken before the service was installed.
            Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, NetworkAdapterConfigurationTests.Value("IPAddress"));
            Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, NetworkAdapterConfigurationTests.Value("DefaultGateway"));
        }

        [Fact]
        public void SecondPreinstallExitsTwoAndChangesNothing()
        {
            Assert.Equal(0, Run("Preinstall"));
            // Stopping the service between runs shows that the second run, which exits 2, neither
            // stops nor starts it.
            new ServiceController(ServiceName).Stop();

            Assert.Equal(2, Run("/manual Preinstall"));

            Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController(ServiceName).Status);
        }

        [Fact]
        public void UninstallRemovesTheService()
        {
            Assert.Equal(0, Run("Preinstall"));

            Assert.Equal(0, Run("Uninstall"));

            Assert.False(ServiceHelper.IsServiceExist(ServiceName));
            // The service must be gone, and its whole key must be removed as well.
            Assert.False(RegistryArbiter.SubKeyExists(RegistryHive.LocalMachine, ServiceKey));
        }

        [Fact]
        public void AnUnknownActionExitsOneAndIsLogged()
        {
            // The /manual flag is dropped, and Install is not an accepted action.
            Assert.Equal(1, Run("/manual Install"));

            Assert.Contains("Unknown action: Install", File.ReadAllText(LogPath));
        }
    }
}
