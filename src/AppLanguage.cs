/*
 * Interface languages that Program chooses from a --lang argument or L.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public enum AppLanguage { Chinese, English }
}
