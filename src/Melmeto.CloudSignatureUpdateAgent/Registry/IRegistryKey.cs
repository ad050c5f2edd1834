/*
 * Registry key operations; keys are disposable, so each key returned by OpenSubKey or CreateSubKey
 * has to be disposed by the caller that receives it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    internal interface IRegistryKey : IDisposable
    { 
        void DeleteValue(string name);
        IReadOnlyCollection<string> GetSubKeyNames();
        object GetValue(string name);
        IRegistryKey CreateSubKey(string name);
        IRegistryKey OpenSubKey(string name, bool writable);
        void SetValue(string name, object value);
        void SetValue(string name, object value, RegistryValueKind registryValueKind);
        string Name { get; }
    }
}
