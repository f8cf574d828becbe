using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Google.Draroro.Utils
{
    /// <summary>
    /// Reads the Windows registry; where it can't be read, as on other systems, the defaults stand.
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// Returns the value, or defaultValue where the key or value is missing or can't be read.
        /// With valueNameInKeyPath, the value's name is the last segment of keyPath.
        /// </summary>
        public static object GetRegistryValue(string keyPath, string valueName, object defaultValue,
            RegistryHive hive, RegistryView view, bool valueNameInKeyPath = false)
        {
            if (valueNameInKeyPath)
            {
                int lastSeparator = keyPath.LastIndexOf('\\');
                valueName = keyPath.Substring(lastSeparator + 1);
                keyPath = keyPath.Substring(0, lastSeparator);
            }

            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey key = baseKey.OpenSubKey(keyPath);
                return key?.GetValue(valueName) ?? defaultValue;
            }
            catch (Exception e) when (e is PlatformNotSupportedException || e is SecurityException ||
                e is UnauthorizedAccessException || e is IOException)
            {
                return defaultValue;
            }
        }

        public static bool RegistryKeyExists(string keyPath, RegistryHive hive, RegistryView view)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey key = baseKey.OpenSubKey(keyPath);
            return key != null;
        }
    }
}
