/*
 * Two log levels; the test fake records warnings and drops info lines.
 */
namespace Shared.Common.Utilities.Logging
{
    public interface ILogWriter
    {
        void Info(string message);

        void Warning(string message);
    }
}
