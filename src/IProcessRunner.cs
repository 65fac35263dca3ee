/*
 * Runs a program with arguments, optionally with the runas verb, returning a ProcessRunResult.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface IProcessRunner
    {
        ProcessRunResult Run(string fileName, string arguments, bool verbRunAs);
    }
}
