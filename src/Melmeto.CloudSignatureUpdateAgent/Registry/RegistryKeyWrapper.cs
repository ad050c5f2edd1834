namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    /// <summary>
    /// Adapts a Microsoft.Win32 RegistryKey to IRegistryKey. Disposing the wrapper disposes the
    /// wrapped key.
    /// </summary>
    internal sealed class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey _key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Name => _key.Name;

        /// <summary>
        /// A missing subkey comes back as null rather than as a wrapper, whose constructor would
        /// throw on null.
        /// </summary>
        private static IRegistryKey Wrap(RegistryKey key)
        {
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        // A path may start with a backslash, as in @"\Outlook.Application\CurVer"; it names the same subkey.
        private static string SubKeyPath(string name)
        {
            return name.TrimStart('\\');
        }

        public IRegistryKey CreateSubKey(string name)
        {
            return Wrap(_key.CreateSubKey(SubKeyPath(name)));
        }

        // Values that are already absent count as deleted.
        public void DeleteValue(string name)
        {
            _key.DeleteValue(name, throwOnMissingValue: false);
        }

        public IReadOnlyCollection<string> GetSubKeyNames()
        {
            return _key.GetSubKeyNames();
        }

        public object GetValue(string name)
        {
            return _key.GetValue(name);
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return Wrap(_key.OpenSubKey(SubKeyPath(name), writable));
        }

        public void SetValue(string name, object value)
        {
            _key.SetValue(name, value);
        }

        public void SetValue(string name, object value, RegistryValueKind registryValueKind)
        {
            _key.SetValue(name, value, registryValueKind);
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
