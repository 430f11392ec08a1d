/*
 * Holds one network adapter's addressing, gateway and DNS settings as read from JSON, and writes
 * them back onto a live WMI adapter object through its EnableStatic, SetGateways and
 * SetDNSServerSearchOrder methods. Each of those three apply methods first requires a non-null
 * adapter whose MACAddress matches this configuration's MACAddress, ignoring case; otherwise it
 * logs an error and changes nothing. The DNS check reads the NameServer registry value under the
 * Tcpip interface key named by SettingID.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Installer.Structs
{
    class NetworkAdapterConfiguration
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Required.Always makes Json.NET deserialization throw when this key is absent or null.
        /// </summary>
        [JsonProperty("MACAddress", Required = Required.Always)]
        public string MACAddress { get; set; }

        [JsonProperty("SettingID", Required = Required.Always)]
        public string SettingID { get; set; }

        [JsonProperty("DHCPEnabled", Required = Required.Always)]
        public bool DHCPEnabled { get; set; }

        /// <summary>
        /// Required.AllowNull means the key must be present in the JSON, but its value may be null.
        /// </summary>
        [JsonProperty("IPAddress", Required = Required.AllowNull)]
        public string[] IPAddress { get; set; }

        [JsonProperty("IPSubnet", Required = Required.AllowNull)]
        public string[] IPSubnet { get; set; }

        [JsonProperty("DefaultIPGateway", Required = Required.AllowNull)]
        public string[] DefaultIPGateway { get; set; }

        [JsonProperty("GatewayCostMetric", Required = Required.AllowNull)]
        public ushort[] GatewayCostMetric { get; set; }

        [JsonProperty("ObtainDNSAddressAutomatically", Required = Required.Always)]
        public bool ObtainDNSAddressAutomatically { get; set; }

        [JsonProperty("DNSServerSearchOrder", Required = Required.AllowNull)]
        public string[] DNSServerSearchOrder { get; set; }

        public override string ToString()
        {
            // Serializes every property with its JsonProperty name, so the text can be logged or
            // parsed back into this type.
            return JsonConvert.SerializeObject(this);
        }

        public bool CheckIsObtainDnsServerAddressAutomatically()
        {
            log.Info("Look up obtain DNS setting automatically for MAC address: " + MACAddress);
            string SubKeyPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + SettingID;
            string valueName = "NameServer";
            bool ObtainDNSAddressAutomaticallyValue = true;
            try
            {
                if (RegistryArbiter.SubKeyExists(RegistryHive.LocalMachine, SubKeyPath))
                {
                    // If the stored value is not a string, this cast throws; the catch below logs
                    // it and the result stays true.
                    string NameServer = (string)RegistryArbiter.GetKeyValue(RegistryHive.LocalMachine, SubKeyPath, valueName);
                    log.Info("NameServer=" + NameServer);
                    ObtainDNSAddressAutomaticallyValue = String.IsNullOrEmpty(NameServer);
                }
            }
            catch (Exception e)
            {
                log.Error("ISDNSObtainAutomatically failed.", e);
            }
            log.Info("ISDNSObtainAutomatically = " + ObtainDNSAddressAutomaticallyValue);
            return ObtainDNSAddressAutomaticallyValue;
        }

        public void EnableStaticTCPIPAddressing(ManagementObject adapter)
        {
            if (adapter == null)
            {
                log.Error("Cannot enable static TCP/IP addressing. Adapter is null.");
                return;
            }
            // The MAC match ties these settings to the adapter they describe, so a configuration
            // is never written to a different card.
            if (MACAddress == null || !MACAddress.Equals((string)adapter["MACAddress"], StringComparison.OrdinalIgnoreCase))
            {
                log.Error(String.Format("Cannot enable static TCP/IP addressing. Adapter address = {0}, config address = {1}", adapter["MACAddress"], MACAddress));
                return;
            }

            // IPSubnet is paired with IPAddress by index. If it is null or shorter, the addresses
            // stop at the first one without a mask, and the pairs before it are still applied.
            string[] addresses = IPAddress ?? new string[0];
            // Take drops masks beyond the address count so both arrays end up the same length. For
            // example, 2 addresses with 3 masks send 2 masks.
            string[] subnets = (IPSubnet ?? new string[0]).Take(addresses.Length).ToArray();
            if(subnets.Length < addresses.Length)
            {
                log.Info("IPSubnet shorter than IPAddress. Abort.");
                // Trims addresses to the mask count. For example, 3 addresses with 1 mask send
                // only the first address and its mask.
                addresses = addresses.Take(subnets.Length).ToArray();
            }
            // With no addresses, or no masks to pair with them, EnableStatic is not called and the
            // adapter keeps its current addressing.
            if(addresses.Length == 0)
            {
                return;
            }
            // All pairs go into one EnableStatic call, since each call replaces the adapter's
            // whole static address list.
            ManagementBaseObject configParams = adapter.GetMethodParameters("EnableStatic");
            configParams["IPAddress"] = addresses;
            configParams["SubnetMask"] = subnets;
            // The WMI result code is only logged. A non-zero ReturnValue raises no exception, and
            // the method returns normally.
            ManagementBaseObject enableStaticReturn = adapter.InvokeMethod("EnableStatic", configParams, null);
            log.Info(String.Format("EnableStatic: IPAddress={0}, SubnetMask={1}, Return={2}",
                String.Join(",", addresses), String.Join(",", subnets), enableStaticReturn["ReturnValue"]));
        }

        public void SetGateways(ManagementObject adapter)
        {
            if (adapter == null)
            {
                log.Error("Cannot set gatewyas. Adapter is null.");
                return;
            }
            if (MACAddress == null || !MACAddress.Equals((string)adapter["MACAddress"], StringComparison.OrdinalIgnoreCase))
            {
                log.Error(String.Format("Cannot set gatewyas. Adapter address = {0}, config address = {1}", adapter["MACAddress"], MACAddress));
                return;
            }
            // A null or empty gateway list leaves the adapter's gateways as they are, instead of
            // sending an empty list.
            if (DefaultIPGateway == null || DefaultIPGateway.Length == 0)
            {
                log.Info("IP Gateway is not set. Do nothing.");
                return;
            }
            // All gateways go into one SetGateways call, since each call replaces the adapter's
            // whole gateway list.
            ushort[] gatewayCostMetrics = new ushort[DefaultIPGateway.Length];
            for (int i = 0; i < DefaultIPGateway.Length; i++)
            {
                // A metric that is missing or zero falls back to 1. For example, gateways [a, b]
                // with metrics [0] are sent with the metrics [1, 1].
                ushort gatewayCostMetric = 1;
                if(GatewayCostMetric != null && i < GatewayCostMetric.Length && GatewayCostMetric[i] > 0)
                {
                    gatewayCostMetric = GatewayCostMetric[i];
                }
                gatewayCostMetrics[i] = gatewayCostMetric;
            }
            ManagementBaseObject setGatewaysParams = adapter.GetMethodParameters("SetGateways");
            setGatewaysParams["DefaultIPGateway"] = DefaultIPGateway;
            setGatewaysParams["GatewayCostMetric"] = gatewayCostMetrics;
            // As with EnableStatic, the ReturnValue is logged and not acted on.
            ManagementBaseObject setGatewaysReturn = adapter.InvokeMethod("SetGateways", setGatewaysParams, null);
            log.Info(String.Format("SetGateways: DefaultIPGateway={0}, GatewayCostMetric={1}, Return={2}",
                String.Join(",", DefaultIPGateway), String.Join(",", gatewayCostMetrics), setGatewaysReturn["ReturnValue"]));
        }

        public void SetDNSServerSearchOrder(ManagementObject adapter)
        {
            if (adapter == null)
            {
                log.Error("Cannot set DNS server search order. Adapter is null.");
                return;
            }
            // Same adapter and MAC guard as the other apply methods.
            if (MACAddress == null || !MACAddress.Equals((string)adapter["MACAddress"], StringComparison.OrdinalIgnoreCase))
            {
                log.Error(string.Format("Cannot set DNS server search order. Adapter address = {0}, config address = {1}",
                    adapter["MACAddress"], MACAddress));
                return;
            }
            ManagementBaseObject setDNSServerParams = adapter.GetMethodParameters("SetDNSServerSearchOrder");
            // The deserialized list is passed as it is. Unlike gateways, there is no null or
            // length check here, so a null value is sent to WMI too.
            setDNSServerParams["DNSServerSearchOrder"] = DNSServerSearchOrder;
            // The returned object is not read, so the log line below reports completion whatever
            // WMI returned.
            adapter.InvokeMethod("SetDNSServerSearchOrder", setDNSServerParams, null);
            log.Info("SetDNSServerSearchOrder done.");
        }
    }
}
