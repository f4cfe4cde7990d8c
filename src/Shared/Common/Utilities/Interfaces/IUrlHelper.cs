/*
 * Maps a download URL to the file name the installer is saved under.
 */
namespace Shared.Common.Utilities.Interfaces
{
    public interface IUrlHelper
    {
        string GetFileName(string url);
    }
}
