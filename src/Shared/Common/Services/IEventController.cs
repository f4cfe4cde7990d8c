/*
 * Events the library raises on its caller: one per user choice on an offer, one per install stage,
 * and bundle-level errors. The two InstallSuccessTest events report the outcome of an offer's
 * post-install checks.
 */
using System;
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace Shared.Common.Services
{
    public interface IEventController
    {
        void SetAcceptedOffers(List<OfferInstallData> acceptedOffers);

        /// <summary>
        /// Tests expect code 25 with isFatal true when an offer's install throws.
        /// </summary>
        void BundleInstallError(Exception exception, int errorCode, string message, bool isFatal);

        void OfferAccepted(string offerId, string offerType, int offerPageIndex);

        void OfferDeclined(string offerId, string offerType, int offerPageIndex, string declineSource);

        void OfferSkipAll(string offerId, string offerType, int offerPageIndex, int skippedCount);

        void OfferSkipped(string offerId, string offerType, int offerPageIndex);

        void BundleOfferRejected(string rejectionReason, string offerId, string offerType, string ratePredictId);

        void OfferInstallComplete_InstallSuccessTest(string offerId, string offerType);

        /// <summary>
        /// In the tests, keyMissing carries the failing action's id, missingOfferActionIds the
        /// failing check's id and filesMissing that check's values.
        /// </summary>
        void OfferInstallError_InstallSuccessTest(string offerId, string offerType, string keyMissing, List<string> missingOfferActionIds, List<string> filesMissing);

        /// <summary>
        /// Unlike the other events, the exit code arrives here as a string.
        /// </summary>
        void OfferInstallError(string offerId, string offerType, string message, string exitCode);

        void OfferInstallComplete(string offerId, string offerType, string message, int exitCode);

        void OfferExeReturned(string offerId, string offerType, int exitCode);
    }
}
