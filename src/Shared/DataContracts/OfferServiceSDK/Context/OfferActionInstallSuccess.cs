/*
 * A named group of checks combined by Condition, which the tests set to AND or OR.
 */
using System.Collections.Generic;

namespace Shared.DataContracts.OfferServiceSDK.Context
{
    public class OfferActionInstallSuccess
    {
        public string Id { get; set; }
        public string Condition { get; set; }
        public List<OfferActionCheck> Checks { get; set; }
    }
}
