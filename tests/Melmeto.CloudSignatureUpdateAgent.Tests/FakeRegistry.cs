/*
 * An in-memory tree of registry keys behind IRegistry, with helpers that lay down Outlook's
 * version key, signatures folder and profiles. Keys resolve backslash paths one part at a time and
 * create missing parts only for CreateSubKey. Each key holds its values by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmeto.CloudSignatureUpdateAgent.Registry;
using Microsoft.Win32;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>
    /// A registry kept in memory, so that tests running side by side don't share Outlook's keys.
    /// </summary>
    internal sealed class FakeRegistry : IRegistry
    {
        public IRegistryKey ClassesRoot { get; } = new Key("HKEY_CLASSES_ROOT");
        public IRegistryKey CurrentUser { get; } = new Key("HKEY_CURRENT_USER");
        public IRegistryKey LocalMachine { get; } = new Key("HKEY_LOCAL_MACHINE");

        /// <summary>Outlook 2016's version key, and its signatures folder pointed at <paramref name="signaturesDirectory"/>.</summary>
        public static FakeRegistry WithOutlook(string signaturesDirectory)
        {
            var registry = new FakeRegistry();
            // A null value name means the key's default value, which is stored under the empty
            // string.
            registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer").SetValue(null, "Outlook.Application.16");
            registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Common\MailSettings");
            registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Common\General").SetValue("Signatures", signaturesDirectory);
            return registry;
        }

        /// <summary>Adds an Outlook profile with one account key per address, numbered as Outlook does.</summary>
        public string AddProfile(string name, params string[] addresses)
        {
            // The path is returned relative to CurrentUser, so tests append account key names to
            // it.
            string path = $@"Software\Microsoft\Office\16.0\Outlook\Profiles\{name}\9375CFF0413111d3B88A00104B2A6676";
            IRegistryKey profile = CurrentUser.CreateSubKey(path);
            for (int i = 0; i < addresses.Length; i++)
            {
                // Account keys are numbered from 1 as eight hex digits: the first is 00000001 and
                // the sixteenth is 00000010.
                profile.CreateSubKey((i + 1).ToString("x8")).SetValue("Account Name", addresses[i]);
            }

            // One past the last account number, so with four addresses it is 5.
            profile.SetValue("NextAccountID", addresses.Length + 1);
            return path;
        }

        private sealed class Key : IRegistryKey
        {
            /// <summary>
            /// Names compare case-insensitively, as in the Windows registry.
            /// </summary>
            private readonly Dictionary<string, Key> _subKeys = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public Key(string name)
            {
                Name = name;
            }

            public string Name { get; }

            private Key Find(string path, bool create)
            {
                Key key = this;
                // Empty parts are skipped, so leading, trailing or doubled backslashes are
                // tolerated and an empty path returns this key.
                foreach (string part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!key._subKeys.TryGetValue(part, out Key next))
                    {
                        // Opening returns null as soon as any part is missing, and nothing is
                        // created on the way.
                        if (!create) return null;
                        key._subKeys[part] = next = new Key(key.Name + @"\" + part);
                    }

                    key = next;
                }

                return key;
            }

            public IRegistryKey CreateSubKey(string name) => Find(name, true);
            /// <summary>
            /// The writable flag is ignored: every opened key can be changed.
            /// </summary>
            public IRegistryKey OpenSubKey(string name, bool writable) => Find(name, false);
            /// <summary>
            /// Lists only direct subkeys.
            /// </summary>
            public IReadOnlyCollection<string> GetSubKeyNames() => _subKeys.Keys.ToArray();
            public object GetValue(string name) => _values.TryGetValue(name ?? string.Empty, out object value) ? value : null;
            public void SetValue(string name, object value) => _values[name ?? string.Empty] = value;
            /// <summary>
            /// The value kind is ignored, and values keep their .NET type.
            /// </summary>
            public void SetValue(string name, object value, RegistryValueKind registryValueKind) => SetValue(name, value);
            public void DeleteValue(string name) => _values.Remove(name);

            public void Dispose()
            {
            }
        }
    }
}
