// Stand-in for the Windows service manager behind System.ServiceProcess, which Mono on Linux does not
// implement. A service is its key under HKLM\SYSTEM\CurrentControlSet\Services, as on Windows; the key
// also keeps the service's Running/Stopped state, and its name, since Mono lower-cases key names.
// Nothing is run: starting and stopping only change the state.
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public enum ServiceAccount
    {
        LocalSystem = 2
    }

    public enum ServiceStartMode
    {
        Automatic = 2
    }

    public class ServiceController : IDisposable
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Throws InvalidOperationException when the service does not exist.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName))
                {
                    if (key?.GetValue("ImagePath") == null)
                    {
                        throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                    }
                    return (ServiceControllerStatus)key.GetValue("Status", ServiceControllerStatus.Stopped);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            var services = new List<ServiceController>();
            using (RegistryKey servicesKey = Registry.LocalMachine.CreateSubKey(ServicesKey))
            {
                foreach (string name in servicesKey.GetSubKeyNames())
                {
                    using (RegistryKey key = servicesKey.OpenSubKey(name))
                    {
                        if (key.GetValue("ImagePath") != null)
                        {
                            services.Add(new ServiceController((string)key.GetValue("ServiceName", name)));
                        }
                    }
                }
            }
            return services.ToArray();
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus}.");
            }
        }

        public void Dispose()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            // Reading Status first throws for a service that does not exist.
            if (Status != status)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName, true))
                {
                    key.SetValue("Status", (int)status);
                }
            }
        }
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ServiceStartMode StartType { get; set; }

        /// <summary>
        /// Registers the service, stopped, with the executable named by the Context's assemblypath;
        /// Mono's InstallContext keeps the '/' of "/assemblypath".
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceController.ServicesKey + ServiceName))
            {
                if (key.GetValue("ImagePath") != null)
                {
                    throw new InvalidOperationException($"The specified service {ServiceName} already exists.");
                }
                string exePath = Context.Parameters["assemblypath"] ?? Context.Parameters["/assemblypath"];
                key.SetValue("ServiceName", ServiceName);
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("Description", Description);
                key.SetValue("Start", (int)StartType);
                key.SetValue("ObjectName", ((ServiceProcessInstaller)Parent).Account.ToString());
                key.SetValue("Status", (int)ServiceControllerStatus.Stopped);
                key.SetValue("ImagePath", "\"" + exePath + "\"");
            }
        }

        /// <summary>
        /// Removes the service's record and leaves its key.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + ServiceName, true))
            {
                key.DeleteValue("ImagePath");
                key.DeleteValue("Status");
            }
        }
    }
}
