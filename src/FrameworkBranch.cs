/*
 * .NET Framework release lines, 3.5 through 4.8.1, treated as distinct cases.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public enum FrameworkBranch { Net35, Net462, Net47, Net471, Net472, Net48, Net481 }
}
