/*
 * Post-install success actions; tests expect a failing action to fail the install even after
 * registry success.
 */
using System.Collections.Generic;

namespace Shared.DataContracts.OfferServiceSDK.Context
{
    public class OfferActions
    {
        public List<OfferActionInstallSuccess> InstallSuccess { get; set; }
    }
}
