/*
 * Fetches url into filePath; InstallService treats any exception as a failed install.
 */
namespace Shared.Common.Utilities.Interfaces
{
    public interface IWebExtensions
    {
        void DownloadFile(string url, string filePath);
    }
}
