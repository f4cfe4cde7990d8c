using System.Collections.Generic;

namespace Shared.Common.Services
{
    public interface IBundleStatusService
    {
        /// <summary>
        /// Offer id to offer type.
        /// </summary>
        Dictionary<string, string> OffersAccepted { get; }

        /// <summary>
        /// Offer id to offer type.
        /// </summary>
        Dictionary<string, string> OffersInstalling { get; }
    }
}
