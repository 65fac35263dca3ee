/*
 * Two enums: the kind of update package and a component's exposure verdict.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public enum PackageKind { MsuHotFix, Runtime }
    public enum RiskLevel { NotInstalled, Safe, Vulnerable, Unknown }
}
