using Shared.Common.Utilities.Interfaces;

namespace Shared.Common.Utilities
{
    public class UrlHelper : IUrlHelper
    {
        /// <summary>
        /// The last segment of the URL's path, without its query or fragment.
        /// </summary>
        public string GetFileName(string url)
        {
            var path = url.Split('?', '#')[0];
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }
}
