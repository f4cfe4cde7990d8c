/*
 * Implements every service interface the installation library asks its caller for, in one class.
 * Events, offer-service calls and log lines are only written to the console as "kind name: args".
 * Accepted and installing offers live in two in-memory dictionaries. Install lookups go to the
 * current user's registry or the temp folder. Program hands the same instance in for all nine
 * services, so those two dictionaries are the one shared bundle status, and the offer list given
 * to the constructor fixes both the OfferData list and MaxShown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using OfferServiceBLL.Interfaces;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace Example
{
    /// <summary>
    /// The services a caller hands the library: events and log lines are printed, bundle status is
    /// kept in memory and installs are looked up in (Mono's) registry.
    /// </summary>
    public class CallerServices : IOfferValidatorService, IOfferService, IEventController, IExceptionHandler, ILogWriter,
        IBundleStatusService, IIOExtensions, IUserHelper, IWebExtensions
    {
        /// <summary>
        /// Prefixed to a plain registry name to form a key under HKEY_CURRENT_USER; the trailing
        /// backslash lets plain concatenation make a valid key path.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly List<OfferData> _offerData;

        public CallerServices(List<OfferInstallData> offers)
        {
            // Only OfferId is copied, so every Has-been flag starts false and each offer reads as
            // never accepted, skipped or declined; a null list throws from Select.
            _offerData = offers.Select(o => new OfferData { OfferId = o.OfferId }).ToList();
        }

        public Dictionary<string, string> OffersAccepted { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Dictionary keyed by offer id; InstallService adds to it with Add, so the same id cannot
        /// be entered twice while it is still present.
        /// </summary>
        public Dictionary<string, string> OffersInstalling { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Equals the number of offers read from the input file.
        /// </summary>
        public int MaxShown => _offerData.Count;

        /// <summary>
        /// Arguments are joined with ", ", e.g. ("event", "OfferAccepted", "x", "Bundle", 0) prints
        /// "event OfferAccepted: x, Bundle, 0"; a null argument prints as empty.
        /// </summary>
        private static void Print(string kind, string name, params object[] args) =>
            Console.WriteLine($"{kind} {name}: {string.Join(", ", args)}");

        /// <summary>
        /// Space-separated ids, e.g. "a b".
        /// </summary>
        private static string Ids(IEnumerable<OfferInstallData> offers) => string.Join(" ", offers.Select(o => o.OfferId));

        /// <summary>
        /// A registry name is an Add/Remove-programs key under HKCU; "File||path" and
        /// "Registry||key" are a file (relative to the temp folder) and a key under HKCU.
        /// </summary>
        public bool IsOfferInstalled(string registryName)
        {
            // A count of 2 keeps any further "||" in the second part: "Registry||A||B" gives
            // "Registry" and "A||B"; a null name throws here.
            var parts = registryName.Split(new[] { "||" }, 2, StringSplitOptions.None);
            // No separator: a bare registry name, checked as an Add/Remove-programs entry.
            if (parts.Length == 1)
            {
                return KeyExists(UninstallKey + registryName);
            }
            // Any prefix other than File or Registry, such as "Storage", gives false; a File path
            // that is already absolute is returned unchanged by Path.Combine, and a Registry key
            // is taken under HKCU without the Uninstall prefix.
            return parts[0] == "File" ? File.Exists(Path.Combine(Path.GetTempPath(), parts[1])) : parts[0] == "Registry" && KeyExists(parts[1]);
        }

        private static bool KeyExists(string key)
        {
            // OpenSubKey returns null for an absent key, and using accepts null, so a missing key
            // simply yields false.
            using (var subKey = Registry.CurrentUser.OpenSubKey(key))
            {
                return subKey != null;
            }
        }

        /// <summary>
        /// Returns the list itself, not a copy, so flags set on its items by the library stay set
        /// here.
        /// </summary>
        public List<OfferData> GetOfferData() => _offerData;
        public void SetOfferInstallData(List<OfferInstallData> offers) => Print("offer service", nameof(SetOfferInstallData), Ids(offers));
        public void SetLastTimeOfferShown(string registryName) => Print("offer service", nameof(SetLastTimeOfferShown), registryName);

        public void SetAcceptedOffers(List<OfferInstallData> offers) => Print("event", nameof(SetAcceptedOffers), Ids(offers));
        /// <summary>
        /// exception must not be null, since its Message is read.
        /// </summary>
        public void BundleInstallError(Exception exception, int errorCode, string message, bool isFatal) =>
            Print("event", nameof(BundleInstallError), exception.Message, errorCode, message, isFatal);
        public void OfferAccepted(string offerId, string offerType, int offerPageIndex) =>
            Print("event", nameof(OfferAccepted), offerId, offerType, offerPageIndex);
        public void OfferDeclined(string offerId, string offerType, int offerPageIndex, string declineSource) =>
            Print("event", nameof(OfferDeclined), offerId, offerType, offerPageIndex, declineSource);
        public void OfferSkipAll(string offerId, string offerType, int offerPageIndex, int skippedCount) =>
            Print("event", nameof(OfferSkipAll), offerId, offerType, offerPageIndex, skippedCount);
        public void OfferSkipped(string offerId, string offerType, int offerPageIndex) =>
            Print("event", nameof(OfferSkipped), offerId, offerType, offerPageIndex);
        public void BundleOfferRejected(string rejectionReason, string offerId, string offerType, string ratePredictId) =>
            Print("event", nameof(BundleOfferRejected), rejectionReason, offerId, offerType, ratePredictId);
        public void OfferInstallComplete_InstallSuccessTest(string offerId, string offerType) =>
            Print("event", nameof(OfferInstallComplete_InstallSuccessTest), offerId, offerType);
        /// <summary>
        /// Both lists must be non-null, or string.Join throws.
        /// </summary>
        public void OfferInstallError_InstallSuccessTest(string offerId, string offerType, string keyMissing, List<string> missingOfferActionIds, List<string> filesMissing) =>
            Print("event", nameof(OfferInstallError_InstallSuccessTest), offerId, offerType, keyMissing, string.Join(" ", missingOfferActionIds), string.Join(" ", filesMissing));
        public void OfferInstallError(string offerId, string offerType, string message, string exitCode) =>
            Print("event", nameof(OfferInstallError), offerId, offerType, message, exitCode);
        public void OfferInstallComplete(string offerId, string offerType, string message, int exitCode) =>
            Print("event", nameof(OfferInstallComplete), offerId, offerType, message, exitCode);
        public void OfferExeReturned(string offerId, string offerType, int exitCode) =>
            Print("event", nameof(OfferExeReturned), offerId, offerType, exitCode);

        public void Info(string message) => Print("log", nameof(Info), message);
        public void Warning(string message) => Print("log", nameof(Warning), message);

        /// <summary>
        /// Replaces every exact, case-sensitive occurrence of the account name with "&lt;user&gt;",
        /// e.g. a path inside the user's home folder.
        /// </summary>
        public string RemoveUserName(string text) => text.Replace(Environment.UserName, "<user>");

        /// <summary>
        /// A relative URL is taken in the example's own folder, where the build puts OfferSetup.exe.
        /// </summary>
        public void DownloadFile(string url, string filePath)
        {
            using (var client = new WebClient())
            {
                // An absolute url ignores the base and is used as is; a relative one such as
                // "OfferSetup.exe" resolves to that file inside the application's base directory.
                client.DownloadFile(new Uri(new Uri(AppDomain.CurrentDomain.BaseDirectory), url), filePath);
            }
        }
    }
}
