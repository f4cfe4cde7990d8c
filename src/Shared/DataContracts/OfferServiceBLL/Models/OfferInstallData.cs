/*
 * One offer as the user saw it and as it is to be installed: its identity, the user's choice, how
 * to fetch and run the installer, and how to verify the install afterwards.
 */
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceSDK.Context;

namespace Shared.DataContracts.OfferServiceBLL.Models
{
    public class OfferInstallData
    {
        public string OfferId { get; set; }
        public string OfferType { get; set; }
        public string OfferInstallType { get; set; }
        public string RegistryName { get; set; }
        public string DeclineSource { get; set; }
        public string RatePredictId { get; set; }
        public string DownloadUrl { get; set; }
        public string InstallArguments { get; set; }
        /// <summary>
        /// Null and false differ: tests send choice events for shown offers and rejection events
        /// for unshown ones.
        /// </summary>
        public bool? AllowToShow { get; set; }
        public bool? IsAccepted { get; set; }
        public bool AllowToInstall { get; set; }
        public bool InstallLast { get; set; }
        public bool SkipAllClicked { get; set; }
        public bool DoExtraFileCheck { get; set; }
        public int ShowOnceEachDays { get; set; }
        public int ReShowDelay { get; set; }
        public int OfferPageIndex { get; set; }
        /// <summary>
        /// A number; in tests 1 is expected as OfferSkipped and 7 as BundleOfferRejected "7".
        /// </summary>
        public int OfferRejectionReason { get; set; }
        public int FileCheckDelay { get; set; }
        /// <summary>
        /// Tests give both absolute paths and bare names that are looked for in the temp folder.
        /// </summary>
        public List<string> FilesToCheck { get; set; }
        public OfferActions Actions { get; set; }
    }
}
