/*
 * IIS queries: installation, ASP.NET registration, and W3SVC and feature states as text.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface IIisInspector
    {
        bool IsIisInstalled();
        bool IsAspNetRegistered();
        string GetW3SvcStatus();
        string GetAspNetFeatureState();
    }
}
