/*
 * Reads registry strings and ints with no view choice, unlike INetFxRegistryReader.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface IOsRegistryReader
    {
        string GetString(string keyPath, string valueName);
        int GetInt(string keyPath, string valueName);
    }
}
