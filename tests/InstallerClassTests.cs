/*
 * Drives InstallerClass through Install and Uninstall with a Context built as an installer host
 * would build it. Each test then checks the service in the registry and the lines written to
 * NorvoVo.log. The constructor clears the log and Dispose deletes the service key, so every test
 * starts without either. The tests expect the reboot parameter to choose the helper's action, and
 * expect a second install or a failing or missing helper to throw.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Installer;
using Installer.Helpers;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sets InstallerClass up as Windows Installer would, on a folder where the built Installer.exe
    /// sits beside InstallerClass.dll.
    /// </summary>
    public class InstallerClassTests : IDisposable
    {
        public InstallerClassTests()
        {
            File.Delete(ProgramTests.LogPath);
        }

        public void Dispose()
        {
            Utils.DeleteRegKeyTreeIfExists(RegistryHive.LocalMachine, ProgramTests.ServiceKey);
        }

        private static InstallerClass Create(string folder, string reboot)
        {
            var installer = new InstallerClass { Context = new InstallContext() };
            // The folder of this path decides which Installer.exe runs; passing a temporary folder
            // swaps in an edited copy of the helper, or no helper at all.
            installer.Context.Parameters["assemblypath"] = Path.Combine(folder, "InstallerClass.dll");
            installer.Context.Parameters["reboot"] = reboot;
            return installer;
        }

        [Theory]
        [InlineData("", "Preinstall")]
        [InlineData("ReallySuppress", "/manual Preinstall")]
        [InlineData("r", "/manual Preinstall")]
        public void InstallRunsPreinstall(string reboot, string action)
        {
            // An empty reboot value maps to plain Preinstall, while ReallySuppress and r both add
            // /manual.
            Create(AppDomain.CurrentDomain.BaseDirectory, reboot).Install(new Hashtable());

            Assert.True(ServiceHelper.IsServiceExist(ProgramTests.ServiceName));
            Assert.Contains("[MSI] Do action = " + action + " result = 0", File.ReadAllText(ProgramTests.LogPath));
        }

        [Fact]
        public void SecondInstallThrowsThatTheLatestIsInstalled()
        {
            Create(AppDomain.CurrentDomain.BaseDirectory, "").Install(new Hashtable());

            // xUnit's Assert.Throws matches the exact type, so the failure must surface as
            // Exception itself, not a subclass. The second run finds the service already on this
            // folder's executable.
            Exception ex = Assert.Throws<Exception>(() => Create(AppDomain.CurrentDomain.BaseDirectory, "").Install(new Hashtable()));
            Assert.Contains("already has the latest driver", ex.Message);
        }

        [Fact]
        public void FailingHelperThrowsNamingTheLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                string config = Path.Combine(folder, "Installer.exe.config");
                // Blanks the ServiceName setting in the copied config only, so that copy of the
                // helper fails, and its own log in the temporary folder is the one the message
                // must name.
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"" + ProgramTests.ServiceName + "\"", "\"\""));

                Exception ex = Assert.Throws<Exception>(() => Create(folder, "").Install(new Hashtable()));
                Assert.Contains(Path.Combine(folder, "NorvoVo.log"), ex.Message);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MissingHelperThrows()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                // The folder is empty, so there is no helper executable to run.
                Assert.Throws<Exception>(() => Create(folder, "").Install(new Hashtable()));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UninstallRemovesTheService()
        {
            Create(AppDomain.CurrentDomain.BaseDirectory, "").Install(new Hashtable());

            Create(AppDomain.CurrentDomain.BaseDirectory, "").Uninstall(null);

            Assert.False(ServiceHelper.IsServiceExist(ProgramTests.ServiceName));
        }
    }
}
