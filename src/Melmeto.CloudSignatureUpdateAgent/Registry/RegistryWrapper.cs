namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    /// <summary>
    /// Each access builds a new wrapper over the process-wide root key.
    /// </summary>
    internal sealed class RegistryWrapper : IRegistry
    {
        public IRegistryKey ClassesRoot => new RegistryKeyWrapper(Microsoft.Win32.Registry.ClassesRoot);

        public IRegistryKey CurrentUser => new RegistryKeyWrapper(Microsoft.Win32.Registry.CurrentUser);

        public IRegistryKey LocalMachine => new RegistryKeyWrapper(Microsoft.Win32.Registry.LocalMachine);
    }
}
