/*
 * Selects the default, 32-bit or 64-bit registry view for INetFxRegistryReader lookups.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public enum RegistryViewLite { Default, Registry32, Registry64 }
}
