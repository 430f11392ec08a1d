/*
 * Exercises ServiceHelper directly against the registry-backed service manager. One test walks a
 * service through install, start, repointing, stop and removal; the other checks argument
 * validation and how calls on a missing service behave.
 */
using System;
using System.ServiceProcess;
using Installer;
using Installer.Helpers;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and NorvoVo.log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ServiceHelperTests
    {
        private const string ServiceName = "TestService";
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;

        [Fact]
        public void InstallStartRepointStopAndUninstall()
        {
            try
            {
                ServiceHelper.InstallService(ServiceName, "Test Service", "Serves the tests.", "/opt/test/a.exe");
                Assert.True(ServiceHelper.IsServiceExist(ServiceName));
                ServiceHelper.StartService(ServiceName);
                Assert.Equal(ServiceControllerStatus.Running, new ServiceController(ServiceName).Status);
                ServiceHelper.ChangeServiceExePath(ServiceName, "/opt/test/b.exe");
                // The new path is stored as given, without quotes.
                Assert.Equal("/opt/test/b.exe", RegistryArbiter.GetKeyValue(RegistryHive.LocalMachine, ServiceKey, "ImagePath"));
                ServiceHelper.StopService(ServiceName);
                Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController(ServiceName).Status);
                ServiceHelper.UninstallServiceIfExist(ServiceName);
                Assert.False(RegistryArbiter.SubKeyExists(RegistryHive.LocalMachine, ServiceKey));
            }
            finally
            {
                // Runs even when an assertion fails, so a broken run leaves no TestService key for
                // the next test.
                Utils.DeleteRegKeyTreeIfExists(RegistryHive.LocalMachine, ServiceKey);
            }
        }

        [Fact]
        public void EmptyArgumentsThrowAndMissingServicesAreLeftAlone()
        {
            // An empty description is rejected, just as an empty name is below.
            Assert.Throws<ArgumentException>(() => ServiceHelper.InstallService(ServiceName, "Test Service", "", "/opt/test/a.exe"));
            Assert.Throws<ArgumentException>(() => ServiceHelper.UninstallServiceIfExist(""));
            // Starting a service that does not exist throws, while the removal and repoint calls
            // below do nothing and create no key.
            Assert.Throws<InvalidOperationException>(() => ServiceHelper.StartService(ServiceName));
            ServiceHelper.UninstallServiceIfExist(ServiceName);
            ServiceHelper.ChangeServiceExePath(ServiceName, "/opt/test/b.exe");
            Assert.False(RegistryArbiter.SubKeyExists(RegistryHive.LocalMachine, ServiceKey));
        }
    }
}
