/*
 * Tests NetworkAdapterConfiguration against a fake adapter. The constructor writes a MACAddress
 * under a test interface key, which is what makes the Management stub list that key, and Dispose
 * deletes the key after each test. Each test builds a configuration by hand, calls its methods on
 * the adapter, and reads the written registry values back through Value.
 */
using System;
using System.Linq;
using System.Management;
using Installer;
using Installer.Helpers;
using Microsoft.Win32;
using Installer.Structs;
using Xunit;

namespace Tests
{
    public class NetworkAdapterConfigurationTests : IDisposable
    {
        internal const string InterfaceKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{test-adapter}";
        internal const string MACAddress = "00-15-5D-00-00-01";
        private readonly ManagementObject adapter;

        public NetworkAdapterConfigurationTests()
        {
            RegistryArbiter.SetKeyValue(RegistryHive.LocalMachine, InterfaceKey, "MACAddress", MACAddress);
            // Single fails the setup if the test adapter is missing or listed twice.
            adapter = new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances().Cast<ManagementObject>()
                .Single(a => (string)a["SettingID"] == "{test-adapter}");
        }

        public void Dispose()
        {
            Utils.DeleteRegKeyTreeIfExists(RegistryHive.LocalMachine, InterfaceKey);
        }

        /// <summary>
        /// Returns null for a value that was never written; multi-string values come back as
        /// string[] and DWORD values as int.
        /// </summary>
        internal static object Value(string valueName)
        {
            return RegistryArbiter.GetKeyValue(RegistryHive.LocalMachine, InterfaceKey, valueName);
        }

        [Fact]
        public void DnsIsAutomaticUntilASearchOrderIsSet()
        {
            var configuration = new NetworkAdapterConfiguration
            {
                MACAddress = MACAddress,
                SettingID = "{test-adapter}",
                DNSServerSearchOrder = new[] { "192.0.2.53", "192.0.2.54" }
            };
            // True at first, although the object already holds a search order, and false once one
            // is written, so the answer follows the adapter's stored NameServer.
            Assert.True(configuration.CheckIsObtainDnsServerAddressAutomatically());
            configuration.SetDNSServerSearchOrder(adapter);
            Assert.Equal("192.0.2.53,192.0.2.54", Value("NameServer"));
            Assert.False(configuration.CheckIsObtainDnsServerAddressAutomatically());
        }

        [Fact]
        public void StaticAddressesStopAtTheFirstAddressWithoutAMask()
        {
            new NetworkAdapterConfiguration
            {
                // A lower-cased MAC address must still match the adapter's upper-case one.
                MACAddress = MACAddress.ToLowerInvariant(),
                IPAddress = new[] { "192.0.2.10", "192.0.2.11", "192.0.2.12" },
                IPSubnet = new[] { "255.255.255.0", "255.255.0.0" }
            }.EnableStaticTCPIPAddressing(adapter);
            // Three addresses but only two masks: the third address, which has no mask, is not
            // written.
            Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, Value("IPAddress"));
            Assert.Equal(new[] { "255.255.255.0", "255.255.0.0" }, Value("SubnetMask"));
            Assert.Equal(0, Value("EnableDHCP"));
        }

        [Fact]
        public void AllGatewaysAreSetAndAMissingOrZeroMetricBecomesOne()
        {
            new NetworkAdapterConfiguration
            {
                MACAddress = MACAddress,
                DefaultIPGateway = new[] { "192.0.2.1", "192.0.2.2", "192.0.2.3" },
                GatewayCostMetric = new ushort[] { 0, 5 }
            }.SetGateways(adapter);
            Assert.Equal(new[] { "192.0.2.1", "192.0.2.2", "192.0.2.3" }, Value("DefaultGateway"));
            // Metrics {0, 5} for three gateways: 0 becomes 1, 5 stays, and the missing third
            // becomes 1. The stub stores the metrics as strings.
            Assert.Equal(new[] { "1", "5", "1" }, Value("DefaultGatewayMetric"));
        }

        [Fact]
        public void AnotherMACAddressChangesNothing()
        {
            var configuration = new NetworkAdapterConfiguration
            {
                MACAddress = "00-15-5D-00-00-02",
                IPAddress = new[] { "192.0.2.10" },
                IPSubnet = new[] { "255.255.255.0" },
                DefaultIPGateway = new[] { "192.0.2.1" },
                DNSServerSearchOrder = new[] { "192.0.2.53" }
            };
            configuration.EnableStaticTCPIPAddressing(adapter);
            configuration.SetGateways(adapter);
            configuration.SetDNSServerSearchOrder(adapter);
            // None of the three calls wrote anything, since the configuration's MAC address
            // differs from the adapter's.
            Assert.Null(Value("IPAddress"));
            Assert.Null(Value("DefaultGateway"));
            Assert.Null(Value("NameServer"));
        }
    }
}
