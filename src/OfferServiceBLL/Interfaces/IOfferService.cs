/*
 * Caller's offer store: the shown-offer cap, per-offer choice records, and notifications when
 * install data is set or an offer shown.
 */
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL.Interfaces
{
    public interface IOfferService
    {
        int MaxShown { get; }

        List<OfferData> GetOfferData();

        void SetOfferInstallData(List<OfferInstallData> offersInstallData);

        void SetLastTimeOfferShown(string registryName);
    }
}
