using Microsoft.Win32;

namespace Installer.Helpers
{
    public static class Utils
    {
        /// <summary>
        /// Deletes the key with everything under it; a missing key is a no-op.
        /// </summary>
        public static void DeleteRegKeyTreeIfExists(RegistryHive root, string subKeyPath)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, RegistryView.Default))
            {
                baseKey.DeleteSubKeyTree(subKeyPath, false);
            }
        }
    }
}
