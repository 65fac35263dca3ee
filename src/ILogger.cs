/*
 * Single sink for messages, each tagged with a LogLevel severity.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface ILogger
    {
        void Log(string message, LogLevel level);
    }
}
