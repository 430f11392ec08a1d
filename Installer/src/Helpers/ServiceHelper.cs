/*
 * Manages Windows services on the local machine: checking whether a service is registered,
 * installing it to run as LocalSystem with automatic start, uninstalling it along with its
 * registry key, changing its executable path, and starting or stopping it. Lookups enumerate the
 * installed services and match them by name, while install and uninstall go through
 * System.Configuration.Install service installers. Invalid arguments throw ArgumentException, but
 * start, stop and path changes log their failures instead of throwing.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace Installer.Helpers
{
    public static class ServiceHelper
    {
        /// <summary>
        /// One logger, named after this class, is shared by every method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsServiceExist(string serviceName)
        {
            log.Info("Checking if service exists: " + serviceName);
            // Enumerates all installed services and compares names with case-sensitive string
            // equality, so a name in a different casing counts as not found.
            ServiceController serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
            log.Info("Service was " + (serviceController != null ? "found" : "not found"));
            return serviceController != null;
        }

        /// <summary>
        /// Overwrites the ImagePath value that points the service at its executable; a missing key
        /// or any exception is only logged, so callers get no signal of failure.
        /// </summary>
        public static void ChangeServiceExePath(string serviceName, string exePath)
        {
            log.Info($"ChangeServiceExePath: serviceName={serviceName}, exePath={exePath}");

            // For example, serviceName MySvc gives SYSTEM\CurrentControlSet\Services\MySvc under
            // HKLM.
            string servicesKey = @"SYSTEM\CurrentControlSet\Services\" + serviceName;

            try
            {
                if (RegistryArbiter.SubKeyExists(RegistryHive.LocalMachine, servicesKey) == false)
                {
                    log.ErrorFormat("Registry key cannot be accessed. May not exist. {0}.", servicesKey);
                    return;
                }

                RegistryArbiter.SetKeyValue(RegistryHive.LocalMachine, servicesKey, "ImagePath", exePath);
                log.Info("Done.");
            }
            catch (Exception ex)
            {
                log.Error("Failed. ", ex);
            }
        }

        /// <summary>
        /// Removes a registered service and does nothing if no service has that name; a null or
        /// empty name throws ArgumentException before any lookup.
        /// </summary>
        public static void UninstallServiceIfExist(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("Service name provided is null or empty.");
            }

            log.Info("UninstallServiceIfExist: " + serviceName);
            ServiceController serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
            if (serviceController == null)
            {
                log.Info("UninstallServiceIfExist: Service is already uninstalled, do nothing: " + serviceName);
            }
            else
            {
                using (ServiceInstaller serviceInstaller = new ServiceInstaller())
                {
                    serviceInstaller.ServiceName = serviceName;
                    // Uninstall runs with an empty InstallContext, so no command-line parameters
                    // reach it.
                    serviceInstaller.Context = new InstallContext();

                    // Exceptions from Uninstall are not caught, so on failure the registry cleanup
                    // below is skipped and the exception reaches the caller.
                    serviceInstaller.Uninstall(null);
                }

                log.Info("UninstallServiceIfExist: Service was successfully uninstalled. " + serviceName);

                // Procceed service key.
                string servicesKey = @"SYSTEM\CurrentControlSet\Services\";
                log.Info("UninstallServiceIfExist: Delete corresponding registry key.");
                // Runs only after a successful uninstall, to remove whatever is left of the
                // service's key tree.
                Utils.DeleteRegKeyTreeIfExists(RegistryHive.LocalMachine, servicesKey + serviceName);
            }
        }

        /// <summary>
        /// Registers a new service; each of the four strings must be non-empty, or
        /// ArgumentException is thrown before anything is installed.
        /// </summary>
        public static void InstallService(string serviceName, string displayName, string description, string exePath)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("Service name is null or empty.");
            }

            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentException("Display name is null or empty.");
            }

            if (string.IsNullOrEmpty(description))
            {
                throw new ArgumentException("Description is null or empty.");
            }

            if (string.IsNullOrEmpty(exePath))
            {
                throw new ArgumentException("Executable path is null or empty.");
            }

            log.Info($"InstallService: serviceName={serviceName}, displayName={displayName}, exePath={exePath}\r\n");

            using (ServiceProcessInstaller spi = new ServiceProcessInstaller())
            {
                // LocalSystem needs no credentials, so the username and password are cleared.
                spi.Account = ServiceAccount.LocalSystem;
                spi.Username = null;
                spi.Password = null;

                using (ServiceInstaller serviceInstaller = new ServiceInstaller())
                {
                    serviceInstaller.StartType = ServiceStartMode.Automatic;
                    serviceInstaller.ServiceName = serviceName;
                    serviceInstaller.DisplayName = displayName;
                    serviceInstaller.Description = description;
                    // Install takes the account settings from this parent process installer.
                    serviceInstaller.Parent = spi;

                    // InstallContext parses /key=value arguments into its Parameters, and the
                    // installer reads assemblypath as the service binary; for example, exePath
                    // C:\App\svc.exe becomes /assemblypath=C:\App\svc.exe.
                    string parameters = string.Format("/assemblypath={0}", exePath);

                    serviceInstaller.Context = new InstallContext(null, new string[] { parameters });
                    // An empty state dictionary is passed because Install rejects a null one.
                    serviceInstaller.Install(new ListDictionary());
                }
            }
        }

        /// <summary>
        /// Starts the service unless it is already Running, then waits up to three minutes for it
        /// to reach Running; a failed start or a timeout is logged and swallowed. Status is read
        /// outside the try, so a name with no installed service throws to the caller.
        /// </summary>
        public static void StartService(string serviceName)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                log.Info($"The current status of {serviceName} is {sc.Status.ToString()}.");
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return;
                }
                else
                {
                    log.Info("Starting service: " + serviceName);
                    try
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                        log.Info($"The current status of {serviceName} is {sc.Status.ToString()}.");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to start service " + serviceName, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors StartService: it returns if the service is already Stopped, otherwise it stops
        /// the service and waits up to three minutes, logging errors rather than rethrowing them.
        /// </summary>
        public static void StopService(string serviceName)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                log.Info($"The current status of {serviceName} is {sc.Status.ToString()}.");
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }
                else
                {
                    log.Info("Stopping service: " + serviceName);
                    try
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(3));
                        log.Info($"The current status of {serviceName} is {sc.Status.ToString()}.");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to stop service " + serviceName, ex);
                    }
                }
            }
        }
    }
}
