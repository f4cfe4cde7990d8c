/*
 * One post-install check; each value is put to the validator as "Storage||value", e.g.
 * "File||name".
 */
using System.Collections.Generic;

namespace Shared.DataContracts.OfferServiceSDK.Context
{
    public class OfferActionCheck
    {
        public string Id { get; set; }
        public string Storage { get; set; }
        public List<string> Values { get; set; }
    }
}
