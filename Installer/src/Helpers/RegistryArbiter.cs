using Microsoft.Win32;

namespace Installer
{
    /// <summary>
    /// Reads and writes values of registry keys under a root.
    /// </summary>
    public static class RegistryArbiter
    {
        public static bool SubKeyExists(RegistryHive root, string subKeyPath)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, RegistryView.Default))
            using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
            {
                return subKey != null;
            }
        }

        /// <summary>
        /// Returns null when the key or the value does not exist.
        /// </summary>
        public static object GetKeyValue(RegistryHive root, string subKeyPath, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, RegistryView.Default))
            using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
            {
                return subKey?.GetValue(valueName);
            }
        }

        /// <summary>
        /// Creates the key when it does not exist.
        /// </summary>
        public static void SetKeyValue(RegistryHive root, string subKeyPath, string valueName, object value)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, RegistryView.Default))
            using (RegistryKey subKey = baseKey.CreateSubKey(subKeyPath))
            {
                subKey.SetValue(valueName, value);
            }
        }
    }
}
