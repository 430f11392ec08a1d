/*
 * Installs or repoints a Windows service and reports the outcome as an exit code. Main drops an
 * optional /manual flag, runs Preinstall or Uninstall, and maps exceptions to exit codes, with a
 * separate code for a service that already points at this folder. Preinstall snapshots each
 * IP-enabled adapter's TCP/IP settings through WMI. It then installs or repoints the service
 * through ServiceHelper and starts it. Finally it queries the adapters again and writes back the
 * recorded static settings, matched by MAC address.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using Installer.Exceptions;
using Installer.Helpers;
using Installer.Structs;
using log4net;
using log4net.Config;
using Microsoft.Win32;

namespace Installer
{
    /// <summary>
    /// Installer.exe [/manual] Preinstall|Uninstall. Exits 0 on success, 1 on failure (see NorvoVo.log)
    /// and 2 when the service already runs this folder's executable. /manual tells that setup suppresses
    /// the reboot; the helper requests none either way.
    /// </summary>
    public static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read once from the app config; both actions find the service by this name, and
        /// Preinstall also uses it to build the service's registry key path.
        /// </summary>
        private static readonly string ServiceName = ConfigurationManager.AppSettings["ServiceName"];

        public static int Main(string[] args)
        {
            // Must run before the first log call, so that log4net takes its appenders from the app
            // config.
            XmlConfigurator.Configure();
            log.Info("Installer " + string.Join(" ", args));
            try
            {
                // Only a leading /manual is dropped and the rest is joined with spaces, so
                // "/manual Preinstall" gives "Preinstall". No arguments give an empty string, and
                // any extra word makes the action unknown; both end in exit code 1.
                string action = string.Join(" ", args.Length > 0 && args[0] == "/manual" ? args.Skip(1) : args);
                if (action == "Preinstall")
                {
                    Preinstall();
                }
                else if (action == "Uninstall")
                {
                    Uninstall();
                }
                else
                {
                    throw new OperationFailException("Unknown action: " + action);
                }
            }
            catch (VersionEqualOrGreaterException ex)
            {
                log.Info(ex.Message);
                return 2;
            }
            catch (Exception ex)
            {
                log.Error("Failed. ", ex);
                return 1;
            }
            log.Info("Done.");
            return 0;
        }

        /// <summary>
        /// Installs the service, or points it at this folder's executable, and starts it; the adapters'
        /// TCP/IP settings are read before and applied again after.
        /// </summary>
        private static void Preinstall()
        {
            try
            {
                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServiceExe"]);
                // The snapshot is taken before the service is touched, so the settings written
                // back later are the ones the adapters had beforehand.
                List<NetworkAdapterConfiguration> configurations = new List<NetworkAdapterConfiguration>();
                foreach (ManagementObject adapter in GetIPEnabledAdapters())
                {
                    NetworkAdapterConfiguration configuration = new NetworkAdapterConfiguration
                    {
                        MACAddress = (string)adapter["MACAddress"],
                        SettingID = (string)adapter["SettingID"],
                        DHCPEnabled = (bool)adapter["DHCPEnabled"],
                        IPAddress = (string[])adapter["IPAddress"],
                        IPSubnet = (string[])adapter["IPSubnet"],
                        DefaultIPGateway = (string[])adapter["DefaultIPGateway"],
                        GatewayCostMetric = (ushort[])adapter["GatewayCostMetric"],
                        DNSServerSearchOrder = (string[])adapter["DNSServerSearchOrder"],
                    };
                    // Stored now, so the later decision to rewrite DNS follows the adapter's state
                    // before installation.
                    configuration.ObtainDNSAddressAutomatically = configuration.CheckIsObtainDnsServerAddressAutomatically();
                    log.Info("Adapter configuration: " + configuration);
                    configurations.Add(configuration);
                }

                if (ServiceHelper.IsServiceExist(ServiceName) == false)
                {
                    ServiceHelper.InstallService(ServiceName, ConfigurationManager.AppSettings["ServiceDisplayName"],
                        ConfigurationManager.AppSettings["ServiceDescription"], exePath);
                }
                else
                {
                    string imagePath = (string)RegistryArbiter.GetKeyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + ServiceName, "ImagePath");
                    // Quotes are trimmed and case is ignored, so a quoted stored "C:\App\Svc.exe"
                    // matches C:\app\svc.exe and the run ends with exit 2 before anything is
                    // stopped. A missing ImagePath gives null, fails the comparison and leads to
                    // repointing.
                    if (exePath.Equals(imagePath?.Trim('"'), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new VersionEqualOrGreaterException("The service already runs " + exePath);
                    }
                    ServiceHelper.StopService(ServiceName);
                    ServiceHelper.ChangeServiceExePath(ServiceName, exePath);
                }
                ServiceHelper.StartService(ServiceName);

                // A second query, made after the service has started. Adapters are paired with
                // snapshots by MAC address, case ignored, and an adapter that is not in the
                // snapshot is skipped.
                foreach (ManagementObject adapter in GetIPEnabledAdapters())
                {
                    NetworkAdapterConfiguration configuration = configurations.Find(c => string.Equals(c.MACAddress, (string)adapter["MACAddress"], StringComparison.OrdinalIgnoreCase));
                    // Only adapters that had DHCP off get their addresses and then their gateways
                    // written back.
                    if (configuration != null && configuration.DHCPEnabled == false)
                    {
                        configuration.EnableStaticTCPIPAddressing(adapter);
                        configuration.SetGateways(adapter);
                    }
                    if (configuration != null && configuration.ObtainDNSAddressAutomatically == false)
                    {
                        configuration.SetDNSServerSearchOrder(adapter);
                    }
                }
            }
            catch (Exception ex) when (!(ex is VersionEqualOrGreaterException))
            {
                // The filter lets VersionEqualOrGreaterException through unwrapped, so Main can
                // return 2. Anything else becomes InstallFailException, with the original
                // exception's full text, stack trace included, in its message.
                throw new InstallFailException("Preinstall failed. " + ex);
            }
        }

        private static void Uninstall()
        {
            try
            {
                // The stop is guarded by the existence check, so uninstalling a service that is
                // not there can still end in exit 0.
                if (ServiceHelper.IsServiceExist(ServiceName))
                {
                    ServiceHelper.StopService(ServiceName);
                }
                ServiceHelper.UninstallServiceIfExist(ServiceName);
            }
            catch (Exception ex)
            {
                // Here the original exception is kept as the inner exception; Main logs it and
                // returns 1.
                throw new UninstallFailException("Uninstall failed.", ex);
            }
        }

        private static IEnumerable<ManagementObject> GetIPEnabledAdapters()
        {
            return new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances()
                .Cast<ManagementObject>().Where(adapter => (bool)adapter["IPEnabled"]);
        }
    }
}
