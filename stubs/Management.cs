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
        private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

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
                            adapters.Add(new ManagementObject(key));
                        }
                    }
                }
            }
            return adapters.ToArray();
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string keyName;

        internal ManagementObject(RegistryKey key)
        {
            keyName = key.Name;
            this["MACAddress"] = key.GetValue("MACAddress");
            this["SettingID"] = keyName.Substring(keyName.LastIndexOf('\\') + 1);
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
            switch (methodName)
            {
                case "EnableStatic":
                    Registry.SetValue(keyName, "IPAddress", inParameters["IPAddress"]);
                    Registry.SetValue(keyName, "SubnetMask", inParameters["SubnetMask"]);
                    Registry.SetValue(keyName, "EnableDHCP", 0);
                    break;
                case "SetGateways":
                    Registry.SetValue(keyName, "DefaultGateway", inParameters["DefaultIPGateway"]);
                    Registry.SetValue(keyName, "DefaultGatewayMetric", Array.ConvertAll((ushort[])inParameters["GatewayCostMetric"], metric => metric.ToString()));
                    break;
                case "SetDNSServerSearchOrder":
                    Registry.SetValue(keyName, "NameServer", string.Join(",", (string[])inParameters["DNSServerSearchOrder"] ?? new string[0]));
                    break;
                default:
                    throw new NotSupportedException(methodName);
            }
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = 0u;
            return outParameters;
        }
    }
}
