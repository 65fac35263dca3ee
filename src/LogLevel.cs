/*
 * Severity tag on each message passed to ILogger.Log, Info through Error.
 */
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public enum LogLevel { Info, Success, Warning, Error }
}
