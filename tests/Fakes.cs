/*
 * Test double for all nine caller interfaces in one object. Events, warnings and offer-service
 * calls are appended to Events as "Name arg arg" strings, which tests compare verbatim. Info lines
 * are dropped. Install lookups go to the replaceable Installed function, and DownloadFile fetches
 * the URL unchanged. xUnit makes a new test-class instance per test, so each test gets a fresh
 * Fakes passed in for every service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using OfferServiceBLL.Interfaces;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;
using Xunit;

// Both library classes keep their services in static fields, shared by every instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfferServiceBLL.Tests
{
    /// <summary>
    /// Fakes of the services the library's caller hands in: each event, warning and offer-service
    /// call is recorded as a line in Events.
    /// </summary>
    public class Fakes : IOfferValidatorService, IOfferService, IEventController, IExceptionHandler, ILogWriter,
        IBundleStatusService, IIOExtensions, IUserHelper, IWebExtensions
    {
        /// <summary>
        /// Appended under a lock, in call order; tests assert that order exactly.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        /// <summary>
        /// Empty by default, so MaxShown is 0 unless a test adds records.
        /// </summary>
        public readonly List<OfferData> OfferData = new List<OfferData>();
        /// <summary>
        /// Defaults to every lookup being installed; tests replace it to count lookups, throw or
        /// read the real registry.
        /// </summary>
        public Func<string, bool> Installed = registryName => true;

        public Dictionary<string, string> OffersAccepted { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> OffersInstalling { get; } = new Dictionary<string, string>();
        public int MaxShown => OfferData.Count;

        /// <summary>
        /// Arguments are joined by spaces after the name, so an empty argument leaves a double
        /// space, e.g. "BundleInstallError validator down 25  True" for an empty message.
        /// </summary>
        private void Record(string name, params object[] args)
        {
            // The lock keeps concurrent service calls from corrupting the list.
            lock (Events)
            {
                Events.Add(name + " " + string.Join(" ", args));
            }
        }

        /// <summary>
        /// Comma-separated, unlike the caller's spaces, e.g. "a,b".
        /// </summary>
        private static string Ids(IEnumerable<OfferInstallData> offers) => string.Join(",", offers.Select(o => o.OfferId));

        /// <summary>
        /// Read at call time, so a test can swap Installed after the service or checker is built.
        /// </summary>
        public bool IsOfferInstalled(string registryName) => Installed(registryName);
        public List<OfferData> GetOfferData() => OfferData;
        public void SetOfferInstallData(List<OfferInstallData> offers) => Record(nameof(SetOfferInstallData), Ids(offers));
        public void SetLastTimeOfferShown(string registryName) => Record(nameof(SetLastTimeOfferShown), registryName);

        /// <summary>
        /// Also records the OffersAccepted keys at that moment, so a test sees what the dictionary
        /// held when the event fired.
        /// </summary>
        public void SetAcceptedOffers(List<OfferInstallData> offers) =>
            Record(nameof(SetAcceptedOffers), $"[{Ids(offers)}]", $"accepted:[{string.Join(",", OffersAccepted.Keys)}]");
        /// <summary>
        /// Reads exception.Message, so a null exception throws here.
        /// </summary>
        public void BundleInstallError(Exception exception, int errorCode, string message, bool isFatal) =>
            Record(nameof(BundleInstallError), exception.Message, errorCode, message, isFatal);
        public void OfferAccepted(string offerId, string offerType, int offerPageIndex) =>
            Record(nameof(OfferAccepted), offerId, offerType, offerPageIndex);
        public void OfferDeclined(string offerId, string offerType, int offerPageIndex, string declineSource) =>
            Record(nameof(OfferDeclined), offerId, offerType, offerPageIndex, declineSource);
        public void OfferSkipAll(string offerId, string offerType, int offerPageIndex, int skippedCount) =>
            Record(nameof(OfferSkipAll), offerId, offerType, offerPageIndex, skippedCount);
        public void OfferSkipped(string offerId, string offerType, int offerPageIndex) =>
            Record(nameof(OfferSkipped), offerId, offerType, offerPageIndex);
        public void BundleOfferRejected(string rejectionReason, string offerId, string offerType, string ratePredictId) =>
            Record(nameof(BundleOfferRejected), rejectionReason, offerId, offerType, ratePredictId);
        public void OfferInstallComplete_InstallSuccessTest(string offerId, string offerType) =>
            Record(nameof(OfferInstallComplete_InstallSuccessTest), offerId, offerType);
        /// <summary>
        /// Lists are joined with commas, e.g. "OfferInstallError_InstallSuccessTest o Bundle and
        /// gone+gone2 gone,gone2".
        /// </summary>
        public void OfferInstallError_InstallSuccessTest(string offerId, string offerType, string keyMissing, List<string> missingOfferActionIds, List<string> filesMissing) =>
            Record(nameof(OfferInstallError_InstallSuccessTest), offerId, offerType, keyMissing, string.Join(",", missingOfferActionIds), string.Join(",", filesMissing));
        public void OfferInstallError(string offerId, string offerType, string message, string exitCode) =>
            Record(nameof(OfferInstallError), offerId, offerType, message, exitCode);
        public void OfferInstallComplete(string offerId, string offerType, string message, int exitCode) =>
            Record(nameof(OfferInstallComplete), offerId, offerType, message, exitCode);
        public void OfferExeReturned(string offerId, string offerType, int exitCode) =>
            Record(nameof(OfferExeReturned), offerId, offerType, exitCode);

        /// <summary>
        /// Discarded, so Events holds only events, warnings and offer-service calls.
        /// </summary>
        public void Info(string message)
        {
        }

        /// <summary>
        /// Recorded like an event, e.g. "Warning in OnOfferInstallationFinished , offer is null!".
        /// </summary>
        public void Warning(string message) => Record(nameof(Warning), message);

        public string RemoveUserName(string text) => text.Replace(Environment.UserName, "<user>");

        public void DownloadFile(string url, string filePath)
        {
            using (var client = new WebClient())
            {
                // The url is passed straight to WebClient with no base folder, so tests give
                // absolute file URIs; a null or empty url fails at once.
                client.DownloadFile(url, filePath);
            }
        }
    }
}
