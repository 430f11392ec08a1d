// Stand-in for WMI's Win32_NetworkAdapterConfiguration behind System.Management, which Mono on Linux
// does not implement. Each adapter is its TCP/IP interface key, where Windows keeps it:
// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\<SettingID>, holding MACAddress.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Unlike System.Management, whose indexer throws ManagementException for an unknown
        /// property name, this one returns null for it.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { properties[propertyName] = value; }
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementClass
    {
        internal const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

        /// <summary>
        /// The path is ignored here, so any class name yields the registry-backed adapter list; the
        /// real class binds to the named WMI class.
        /// </summary>
        public ManagementClass(string path)
        {
        }

        public ManagementObject[] GetInstances()
        {
            var adapters = new List<ManagementObject>();
            using (RegistryKey interfaces = Registry.LocalMachine.CreateSubKey(InterfacesKey))
            {
                foreach (string settingID in interfaces.GetSubKeyNames())
                {
                    using (RegistryKey key = interfaces.OpenSubKey(settingID))
                    {
                        if (key.GetValue("MACAddress") != null)
                        {
                            adapters.Add(new ManagementObject(key, settingID));
                        }
                    }
                }
            }
            return adapters.ToArray();
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string keyPath;

        internal ManagementObject(RegistryKey key, string settingID)
        {
            keyPath = ManagementClass.InterfacesKey + @"\" + settingID;
            this["MACAddress"] = key.GetValue("MACAddress");
            this["SettingID"] = settingID;
            this["IPEnabled"] = true;
            this["DHCPEnabled"] = (int)key.GetValue("EnableDHCP", 1) != 0;
            this["IPAddress"] = key.GetValue("IPAddress");
            this["IPSubnet"] = key.GetValue("SubnetMask");
            this["DefaultIPGateway"] = key.GetValue("DefaultGateway");
            this["GatewayCostMetric"] = key.GetValue("DefaultGatewayMetric") is string[] metrics ? Array.ConvertAll(metrics, ushort.Parse) : null;
            this["DNSServerSearchOrder"] = (key.GetValue("NameServer") as string)?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Replaces the adapter's values, as WMI does, and returns 0.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
            {
                switch (methodName)
                {
                    case "EnableStatic":
                        key.SetValue("IPAddress", inParameters["IPAddress"]);
                        key.SetValue("SubnetMask", inParameters["SubnetMask"]);
                        key.SetValue("EnableDHCP", 0);
                        break;
                    case "SetGateways":
                        key.SetValue("DefaultGateway", inParameters["DefaultIPGateway"]);
                        key.SetValue("DefaultGatewayMetric", Array.ConvertAll((ushort[])inParameters["GatewayCostMetric"], metric => metric.ToString()));
                        break;
                    case "SetDNSServerSearchOrder":
                        key.SetValue("NameServer", string.Join(",", (string[])inParameters["DNSServerSearchOrder"] ?? new string[0]));
                        break;
                    default:
                        throw new NotSupportedException(methodName);
                }
            }
            ManagementBaseObject outParameters = new ManagementBaseObject();
            // Always 0 here, whereas WMI reports the invoked method's own result code.
            outParameters["ReturnValue"] = 0u;
            return outParameters;
        }
    }
}
