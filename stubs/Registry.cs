// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled by the agent only off Windows.
// The keys live in memory for the life of the process: names are case-insensitive, and a doubled
// backslash is one separator, as in Windows' registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey();
    }

    public class RegistryKey
    {
        private readonly Dictionary<string, RegistryKey> sub_keys = new Dictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private static string[] split_path(string name)
        {
            return name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The writable flag is ignored in this stub, so a key opened with false still takes
        /// SetValue, unlike Windows, where such a key throws UnauthorizedAccessException on writes.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            RegistryKey key = this;
            foreach (string part in split_path(name))
            {
                if (!key.sub_keys.TryGetValue(part, out key))
                    return null;
            }
            return key;
        }

        public RegistryKey CreateSubKey(string name, bool writable)
        {
            RegistryKey key = this;
            foreach (string part in split_path(name))
            {
                if (!key.sub_keys.TryGetValue(part, out RegistryKey sub_key))
                {
                    sub_key = new RegistryKey();
                    key.sub_keys.Add(part, sub_key);
                }
                key = sub_key;
            }
            return key;
        }

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
        {
            string[] parts = split_path(name);
            RegistryKey parent = OpenSubKey(string.Join('\\', parts.SkipLast(1)), true);
            if ((parent == null || !parent.sub_keys.Remove(parts.Last())) && throwOnMissingSubKey)
                throw new ArgumentException($"Cannot delete a subkey tree because the subkey does not exist: {name}");
        }

        public object GetValue(string name)
        {
            return values.GetValueOrDefault(name);
        }

        public void SetValue(string name, object value)
        {
            values[name] = value;
        }

        public string[] GetValueNames()
        {
            return values.Keys.ToArray();
        }

        /// <summary>
        /// The empty body here leaves the key usable after Close, unlike the real RegistryKey,
        /// which then throws ObjectDisposedException.
        /// </summary>
        public void Close()
        {
        }
    }
}
