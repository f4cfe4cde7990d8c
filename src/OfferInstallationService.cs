/*
 * Drives the installation of a batch of offers chosen in a wizard. Install first turns each
 * offer's accept, decline, skip-all or rejection state into events and the AllowToInstall flag. It
 * then publishes the accepted set, optionally hands it to the offer service, and installs the
 * allowed offers in two sequential batches, regular and then InstallLast. Each batch starts one
 * InstallService per offer concurrently through delegate BeginInvoke and gathers their result
 * strings. Service references are static, and the most recently constructed instance is exposed as
 * Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using OfferServiceBLL.Interfaces;
using OfferServiceBLL.WizardFramework;
using Shared.Common.Utilities;
using Shared.Common.Constants;
using Shared.Common.Enums;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL.Service
{
    public class OfferInstallationService : IOfferInstallationService
    {
        #region Properties

        /// <summary>
        /// Static: each constructor call replaces these for every instance.
        /// </summary>
        private static IOfferValidatorService _offerValidatorService;
        private static IOfferService _offerService;
        private static ISuiteService _suiteService;
        internal static IEventController _eventController;
        private static IExceptionHandler _exceptionHandler;
        private static IUserHelper _userHelper;
        private static ILogWriter _logWriter;
        private readonly IBundleStatusService _bundleStatusService;
        private readonly IIOExtensions _ioExtensions;
        private readonly IWebExtensions _webExtensions;
        private readonly IUrlHelper _urlHelper;
        /// <summary>
        /// Rebuilt from the suite and offer services on each precheck; used only to look up
        /// per-offer flags.
        /// </summary>
        private List<OfferData> _allOffers;
        /// <summary>
        /// The batch from the latest Install call; every per-offer InstallService and the skip-all
        /// count read this list.
        /// </summary>
        private List<OfferInstallData> _offersInstallData;

        public static OfferInstallationService Instance { get; private set; }
        private object _locker = new object();
        public Dictionary<string, int> WaitForCompletion { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Latest IAsyncResult per OfferId, kept across calls and exposed through GetOfferTasks;
        /// nothing here removes entries.
        /// </summary>
        private Dictionary<string, IAsyncResult> _offerTasks = new Dictionary<string, IAsyncResult>();
        #endregion Properties

        #region Constructor
        public OfferInstallationService(
            IOfferValidatorService offerValidatorService, 
            IOfferService offerService, 
            ISuiteService suiteService,
            IEventController eventController,
            IExceptionHandler exceptionHandler,
            ILogWriter logWriter,
            IBundleStatusService bundleStatusService,
            IIOExtensions ioExtensions,
            IUserHelper userHelper,
            IWebExtensions webExtensions,
            IUrlHelper urlHelper)
        {
            _offerValidatorService = offerValidatorService;
            _offerService = offerService;
            _suiteService = suiteService;
            _eventController = eventController;
            _exceptionHandler = exceptionHandler;
            _logWriter = logWriter;
            _bundleStatusService = bundleStatusService;
            _ioExtensions = ioExtensions;
            _userHelper = userHelper;
            _webExtensions = webExtensions;
            _urlHelper = urlHelper;
            Instance = this;
        }

        /// <summary>
        /// Leaves the static _suiteService as an earlier instance set it (null if none), so
        /// FetchAllOffers may skip the suite source; it builds its own UrlHelper.
        /// </summary>
        public OfferInstallationService(
            IOfferValidatorService offerValidatorService,
            IOfferService offerService,
            IEventController eventController,
            IExceptionHandler exceptionHandler,
            ILogWriter logWriter,
            IBundleStatusService bundleStatusService,
            IIOExtensions ioExtensions,
            IUserHelper userHelper,
            IWebExtensions webExtensions)
        {
            _offerValidatorService = offerValidatorService;
            _offerService = offerService;
            _eventController = eventController;
            _exceptionHandler = exceptionHandler;
            _logWriter = logWriter;
            _bundleStatusService = bundleStatusService;
            _ioExtensions = ioExtensions;
            _userHelper = userHelper;
            _webExtensions = webExtensions;
            _urlHelper = new UrlHelper();
            Instance = this;
        }
        #endregion Constructor

        private void FetchAllOffers()
        {
            _allOffers = new List<OfferData>();
            // A source contributes only when it is present and its MaxShown is positive. Suite
            // offers come first, so FirstOrDefault prefers them when an OfferId appears in both.
            if (_suiteService != null && _suiteService.MaxShown > 0)
            {
                _allOffers.AddRange(_suiteService.GetOfferData());
            }

            if (_offerService != null && _offerService.MaxShown > 0)
            {
                _allOffers.AddRange(_offerService.GetOfferData());
            }
        }

        public string Install(List<OfferInstallData> offersInstallData, WizardConfig wizardConfig)
        {
            // Defaults to sending rejection reasons.
            return Install(offersInstallData, wizardConfig, true);
        }

        public string Install(List<OfferInstallData> offersInstallData, WizardConfig wizardConfig, bool sendRejectionReason)
        {
            // A null list returns null. Otherwise, string concatenation treats null as empty, so
            // with nothing to install the result is an empty string; regular results a and b with
            // last result c give a, b and c on separate lines.
            string results = null;
            _offersInstallData = offersInstallData;

            if (_offersInstallData != null)
            {
                PreCheckAndSendOfferEvents(_offersInstallData, sendRejectionReason);

                // The accepted set is whatever the precheck left with AllowToInstall true.
                _eventController.SetAcceptedOffers(_offersInstallData.Where(w => w.AllowToInstall).ToList());
                SetAppEsteem(_offersInstallData, wizardConfig);
                // The regular batch finishes completely before any InstallLast offer starts, since
                // InstallOffers waits on every task.
                results += InstallOffers(_offersInstallData.Where(w => w.AllowToInstall && !w.InstallLast).ToList());
                // The InstallLast batch's results follow the regular batch's on a line of their own.
                var lastResults = InstallOffers(_offersInstallData.Where(w => w.AllowToInstall && w.InstallLast).ToList());
                results += string.IsNullOrEmpty(results) || string.IsNullOrEmpty(lastResults) ? lastResults : "\n" + lastResults;
            }
            return results;
        }

        private void SetAppEsteem(List<OfferInstallData> offersInstallData, WizardConfig wizardConfig)
        {
            // AppEsteemFlowEnable is recomputed only when SupportAppEsteemFlow is set; otherwise
            // its existing value decides the next step.
            if (_offersInstallData != null && wizardConfig != null && wizardConfig.SupportAppEsteemFlow)
            {
                wizardConfig.AppEsteemFlowEnable = offersInstallData.Any(w => w.AllowToInstall);
            }

            if (_offersInstallData != null && wizardConfig != null && wizardConfig.AppEsteemFlowEnable)
            {
                // Only offers still allowed to install are handed over.
                _offerService.SetOfferInstallData(offersInstallData.Where(w => w.AllowToInstall).ToList());
            }
        }

        public Dictionary<string, IAsyncResult> GetOfferTasks => _offerTasks;

        /// <summary>
        /// Each offer runs on a thread-pool thread through BeginInvoke. OfferIds must be unique
        /// within a batch, since asyncResults throws on a duplicate key. A later call's install of
        /// the same offer replaces its entry in _offerTasks.
        /// </summary>
        private string InstallOffers(List<OfferInstallData> offersInstallData)
        {
            string results = null;
            var asyncResults = new Dictionary<string, IAsyncResult>();
            foreach (var offer in offersInstallData)
            {
                asyncResults.Add(offer.OfferId, new Func<OfferInstallData, string>(Install).BeginInvoke(offer, null, null));
                _offerTasks[asyncResults.Last().Key] = asyncResults.Last().Value;
            }

            // EndInvoke blocks until that offer finishes and rethrows its exception, so the method
            // returns only after every offer in the batch has ended.
            foreach (var asyncResult in asyncResults)
            {
                try
                {
                    if (!string.IsNullOrEmpty(results))
                    {
                        results += "\n";
                    }
                    // The cast recovers the original delegate from the remoting AsyncResult,
                    // because EndInvoke must be called on the delegate that began the call.
                    var delegateAsyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult.Value;
                    var installerDelegate = (Func<OfferInstallData, string>)delegateAsyncResult.AsyncDelegate;
                    results += installerDelegate.EndInvoke(delegateAsyncResult);
                }
                catch (Exception exception)
                {
                    // A failing offer is reported and skipped; the results of the rest of the
                    // batch are still collected.
                    _eventController.BundleInstallError(exception, 25, null, true);
                }
                
            }
            return results;
        }

        private void PreCheckAndSendOfferEvents(List<OfferInstallData> offersInstallData, bool sendRejectionReason)
        {
            // Refreshed on each call so that the flag lookups see the current offer data.
            FetchAllOffers();
            foreach (var offer in offersInstallData)
            {
                var myOffer = _allOffers?.FirstOrDefault(o => o.OfferId == offer.OfferId);
                // Records the show time by RegistryName for offers with show-frequency limits,
                // whichever branch follows.
                if (offer.AllowToShow == true && (offer.ShowOnceEachDays > 0 || offer.ReShowDelay > 0))
                {
                    _offerService.SetLastTimeOfferShown(offer.RegistryName);
                }
                // Web-page offers are only logged: no events are sent and AllowToInstall is left
                // untouched.
                if (offer.OfferInstallType == OfferInstallTypes.WebPageOffer)
                {
                    _logWriter.Info($" OfferInstallType==WebPageOffer , OfferId = {offer.OfferId}");
                }
                else if (offer.AllowToShow == false && sendRejectionReason)
                {
                    // With sendRejectionReason false, a hidden offer skips this branch and is
                    // judged by the accept and decline branches below.
                    SendRejectionReasonEvent(offer);
                    _logWriter.Info($" AllowToShow==false , OfferId = {offer.OfferId}");
                }
                else if (offer.IsAccepted == true)
                {
                    // HasBeenAccepted on the matching offer data suppresses repeat events; in that
                    // case AllowToInstall is also left unchanged.
                    if (myOffer?.HasBeenAccepted != true)
                    {
                        // These events get sent a little later from when it actually gets inserted in the offer income table.
                        Console.WriteLine("Offer Accepted. OfferId = " + offer.OfferId);
                        if (myOffer != null && myOffer.OfferId == offer.OfferId)
                        {
                            myOffer.HasBeenAccepted = true;
                        }
                        _eventController.OfferAccepted(offer.OfferId, offer.OfferType.ToString(), offer.OfferPageIndex);
                        _bundleStatusService.OffersAccepted.Add(offer.OfferId, offer.OfferType.ToString());
                        // Only this branch sets AllowToInstall, and only a decline or skip-all
                        // clears it.
                        offer.AllowToInstall = true;
                    }
                }
                else if (offer.IsAccepted == false && offer.SkipAllClicked)
                {
                    // Events go out only while HasBeenSkipAll is not set, but AllowToInstall is
                    // cleared every time.
                    if (myOffer?.HasBeenSkipAll != true)
                    {
                        // These events get sent a little later from when it actually gets inserted in the offer income table.
                        Console.WriteLine("Offer Skip All clicked. OfferId = " + offer.OfferId);
                        if (myOffer != null && myOffer.OfferId == offer.OfferId)
                        {
                            myOffer.HasBeenSkipAll = true;
                        }
                        _eventController.OfferDeclined(offer.OfferId, offer.OfferType.ToString(), offer.OfferPageIndex, offer.DeclineSource);
                        // The last argument counts the offers in the batch whose
                        // OfferRejectionReason is SkippedAll.
                        _eventController.OfferSkipAll(
                            offer.OfferId, 
                            offer.OfferType.ToString(), 
                            offer.OfferPageIndex,
                            _offersInstallData.Count(x => x.OfferRejectionReason == (int)OfferRejectionReason.SkippedAll));
                        _bundleStatusService.OffersAccepted.Remove(offer.OfferId);
                    }
                    offer.AllowToInstall = false;
                }                
                else if (offer.AllowToShow == true && offer.IsAccepted == false && !offer.SkipAllClicked)
                {
                    // Plain decline: the offer was shown, not accepted and skip-all was not
                    // clicked. As with skip-all, events go out once but AllowToInstall is cleared
                    // each time. An offer matching none of the branches gets no event and keeps
                    // its AllowToInstall.
                    if (myOffer?.HasBeenDeclined != true)
                    {
                        // These events get sent a little later from when it actually gets inserted in the offer income table.
                        Console.WriteLine("Offer Declined. OfferId = " + offer.OfferId);
                        if (myOffer != null && myOffer.OfferId == offer.OfferId)
                        {
                            myOffer.HasBeenDeclined = true;
                        }
                        _eventController.OfferDeclined(offer.OfferId, offer.OfferType.ToString(), offer.OfferPageIndex, offer.DeclineSource);
                        _bundleStatusService.OffersAccepted.Remove(offer.OfferId);
                    }
                    offer.AllowToInstall = false;
                }
            }
        }

        private void SendRejectionReasonEvent(OfferInstallData offerInstallData)
        {
            // Casts the stored int. None sends nothing, SkippedAll sends OfferSkipped, and any
            // other value, including one the enum does not name, goes out as BundleOfferRejected
            // with its name or number text.
            var rejectionReason = (OfferRejectionReason)offerInstallData.OfferRejectionReason;
            switch (rejectionReason)
            {
                case OfferRejectionReason.None:
                    break;
                case OfferRejectionReason.SkippedAll:
                    _eventController.OfferSkipped(
                        offerInstallData.OfferId, 
                        offerInstallData.OfferType.ToString(), 
                        offerInstallData.OfferPageIndex);
                    break;
                default:
                    _eventController.BundleOfferRejected(
                        rejectionReason.ToString(), 
                        offerInstallData.OfferId, 
                        offerInstallData.OfferType.ToString(), 
                        offerInstallData.RatePredictId);
                    break;                
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the fresh InstallService for each offer shares only the
        /// injected services and the batch list.
        /// </summary>
        protected string Install(OfferInstallData offerInstallData)
        {
            return new InstallService(_offersInstallData, _eventController, _exceptionHandler, _logWriter, _bundleStatusService, _ioExtensions, _offerValidatorService, _userHelper, _webExtensions, _urlHelper).Install(offerInstallData);
        }
    }

    /// <summary>
    /// Thrown by OfferInstallationChecker.GetOffer and caught in its Check, which logs a warning
    /// and returns false.
    /// </summary>
    internal class OfferNotFoundException : Exception
    {
        public OfferNotFoundException()
        {
        }

        public OfferNotFoundException(string message) : base(message)
        {
        }

        public OfferNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that forwards to Exception.
        /// </summary>
        protected OfferNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
