/*
 * Read-only subset of IOfferService: the shown-offer cap and the per-offer choice records.
 */
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL.Interfaces
{
    public interface ISuiteService
    {
        int MaxShown { get; }

        List<OfferData> GetOfferData();
    }
}
