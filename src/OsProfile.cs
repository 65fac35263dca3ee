/*
 * Windows releases told apart, with Unknown and LegacyUnsupported as catch-alls; some members
 * cover several releases.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public enum OsProfile
    {
        /// <summary>
        /// Being first, Unknown is the default value of an unset OsProfile.
        /// </summary>
        Unknown,
        Win10_1607_Server2016,
        Win10_1809_Server2019,
        Win10_21H2,
        Win10_22H2,
        Win11_21H2,
        Win11_22H2,
        Win11_23H2,
        Win11_24H2_25H2_Server2025,
        Win11_26H1,
        Win11_26H2,
        Server2022,
        LegacyUnsupported
    }
}
