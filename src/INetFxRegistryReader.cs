/*
 * Registry reads against a chosen RegistryViewLite view: DWORDs as nullable int, strings, and key
 * existence.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface INetFxRegistryReader
    {
        int? GetDword(string keyPath, string valueName, RegistryViewLite view);
        string GetString(string keyPath, string valueName, RegistryViewLite view);
        bool KeyExists(string keyPath, RegistryViewLite view);
    }
}
