/*
 * Root registry hives behind an interface so they can be replaced in tests.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    internal interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey LocalMachine { get; }
    }
}
