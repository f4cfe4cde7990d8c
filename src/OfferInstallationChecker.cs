/*
 * Decides whether one offer, found by _offerId in the supplied list, finished installing after its
 * installer exited, and reports the outcome through the event controller and the bundle status
 * service. Check first reports that the exe returned, then polls the offer's registry name up to
 * three times; if that polling fails, a zero exit code is accepted instead. Either path can be
 * tightened by an extra-file check. When the offer defines Actions, the post-check result replaces
 * the earlier verdict as the return value. _tryNumber is shared state: each registry poll resets
 * it, and the completion messages read it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Common.Services;
using OfferServiceBLL.Interfaces;
using Shared.Common.Constants;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace OfferServiceBLL.Service
{
    /// <summary>
    /// Holds the per-offer state for one check. Dispose sets _offerList to null, so a later Check
    /// throws from FindOfferById instead of returning false.
    /// </summary>
    public class OfferInstallationChecker : IDisposable
    {
        /// <summary>
        /// These service references are static, so constructing any checker replaces them for every
        /// existing instance too.
        /// </summary>
        private static IEventController _eventController;
        private static ILogWriter _logWriter;
        private static IOfferValidatorService _offerValidatorService;
        private static IUserHelper _userHelper;
        private static IBundleStatusService _bundleStatusService;

        /// <summary>
        /// Reads and writes the same static field that the constructor sets.
        /// </summary>
        protected IOfferValidatorService OfferValidatorService
        {
            get { return _offerValidatorService; }
            set { _offerValidatorService = value; }
        }

        #region Local Fields

        protected string _error;
        protected int _exitCode;
        protected string _offerId;
        protected string _offerType;
        protected List<OfferInstallData> _offerList;

        private object _locker = new object();
        /// <summary>
        /// Index of the last registry poll (0 to 2) made by CheckIfOfferWasInstalled; messages add
        /// one to show a 1-based try count.
        /// </summary>
        private int _tryNumber;

        private const string MsgOfferIsNull = "in OnOfferInstallationFinished , offer is null!";
        private const string MsgOfferInstalled = "Verified by registry key from Add/Remove programs.";
        private const string MsgVerifiedByExitCode = "Verified by exit code.";
        private const string MsgCannotVerify = "Cannot verify whether the offer is installed.";

        private const string MsgVerifiedByExtraFileFailedWithRegKeySucess =
                    "Failed to verify by extra file defined by advertiser but RegKey was success.";
        private const string MsgVerifiedByExtraFileFailedWithExitCodeSucess =
                    "Failed to verify by extra file defined by advertiser but ExitCode was success.";
        private const string MsgVerifiedByExtraFileSucessWithRegKeySucess =
                    "Success to verify by extra file defined by advertiser and RegKey was success.";
        private const string MsgVerifiedByExtraFileSucessWithExitCodeSucess =
                    "Success to verify by extra file defined by advertiser and ExitCode was success.";

        private const string MsgVerifiedByPostCheckSuccessWithExitCodeSuccess =
           "Success to verify by post checks defined by advertiser and ExitCode was success.";
        private const string MsgVerifiedByPostCheckFailedWithExitCodeSucess =
           "Failed to verify by post checks defined by advertiser and ExitCode was success.";

        private const string MsgVerifiedByExtraFileWith =
                    "Verified by extra file defined by advertiser.";

        #endregion


        public OfferInstallationChecker(string offerId, string error, int exitCode, List<OfferInstallData> offerList, IBundleStatusService bundleStatusService,
            IEventController eventController, ILogWriter logWriter, IOfferValidatorService offerValidatorService, IUserHelper userHelper)
        {
            _offerId = offerId;
            _error = error;
            _exitCode = exitCode;
            // A null list becomes empty so FindOfferById can iterate it; the lookup then finds
            // nothing and Check logs a warning.
            _offerList = offerList ?? new List<OfferInstallData>();
            _bundleStatusService = bundleStatusService;
            _eventController = eventController;
            _logWriter = logWriter;
            _offerValidatorService = offerValidatorService;
            _userHelper = userHelper;
        }

        /// <summary>
        /// Returns true only when the chosen verification path succeeds; an offer missing from the
        /// list is logged and yields false.
        /// </summary>
        public bool Check()
        {
            var isOfferInstalled = false;

            try
            {
                var offer = GetOffer();
                _offerType = offer.OfferType.ToString();
                var filesToCheck = offer.FilesToCheck != null && offer.FilesToCheck.Count > 0 ? string.Join(",", offer.FilesToCheck) : "None";
                _logWriter.Info($"OfferId: {offer.OfferId}, check extra file: {offer.DoExtraFileCheck}, " 
                    + $"file to check: {filesToCheck}, file check delay: {offer.FileCheckDelay}");

                // The exe-returned event goes out before any verification, whatever the later
                // outcome.
                OfferExeReturned();
                // The registry check comes first and can block for about 30 seconds across its
                // three polls.
                if (CheckIfOfferWasInstalled(offer.RegistryName))
                {
                    if (offer.DoExtraFileCheck && offer.FilesToCheck != null && offer.FilesToCheck.Count > 0)
                    {
                        if (CheckIfOfferWasInstalledByExtraFile(offer.FilesToCheck, offer.FileCheckDelay))
                        {
                            // _tryNumber still holds the winning registry poll index here, since
                            // the extra-file check does not touch it; success on the second poll
                            // gives "try 2".
                            OfferInstallComplete($"{MsgVerifiedByExtraFileSucessWithRegKeySucess} try {_tryNumber + 1}");
                            isOfferInstalled = true;
                        }
                        else
                        {
                            OfferInstallError(MsgVerifiedByExtraFileFailedWithRegKeySucess);
                            isOfferInstalled = false;
                        }
                    }
                    else
                    {
                        OfferInstallComplete(MsgOfferInstalled + $" try {_tryNumber + 1}");
                        isOfferInstalled = true;
                    }
                }
                else
                {
                    // Registry polling failed, so a zero exit code is the fallback evidence; any
                    // other code is reported as an error and the result stays false.
                    if (_exitCode == 0)
                    {
                        if (offer.DoExtraFileCheck && offer.FilesToCheck != null && offer.FilesToCheck.Count > 0)
                        {
                            if (CheckIfOfferWasInstalledByExtraFile(offer.FilesToCheck, offer.FileCheckDelay))
                            {
                                OfferInstallComplete(
                                    $"{MsgVerifiedByExtraFileSucessWithExitCodeSucess} try {_tryNumber + 1}");
                                isOfferInstalled = true;
                            }
                            else
                            {
                                OfferInstallError(MsgVerifiedByExtraFileFailedWithExitCodeSucess);
                                isOfferInstalled = false;
                            }
                        }
                        else
                        {
                            // No try count is added here, because _tryNumber only reflects the
                            // failed registry polls.
                            OfferInstallComplete(MsgVerifiedByExitCode);
                            isOfferInstalled = true;
                        }
                    }
                    else
                    {
                        OfferInstallError(MsgCannotVerify);
                    }
                }
                // When Actions exists, its post-check result overrides every verdict above, even
                // though OfferInstallComplete or OfferInstallError was already reported; a null or
                // empty InstallSuccess list gives false.
                if (offer.Actions != null)
                {
                    isOfferInstalled = ExecuteOfferActionInstallSuccessPostChecks(offer.Actions.InstallSuccess);
                }
            }
            catch (OfferNotFoundException)
            {
                // Only a missing offer is caught; any other exception propagates to the caller.
                LogNullOffer();
            }

            return isOfferInstalled;
        }

        /// <summary>
        /// Each check passes when any of its Values is found through CheckIfOfferWasInstalled on
        /// "Storage||value". With "AND", every check of an action must pass; with "OR", the first
        /// passing check is enough; any other Condition passes once some check passes. The first
        /// failing action stops the loop, and its Id becomes keyMissing.
        /// </summary>
        private bool ExecuteOfferActionInstallSuccessPostChecks(List<OfferActionInstallSuccess> offerActionInstallSuccesses)
        {
            var isInstallSuccess = true;
            List<string> filesMissing = new List<string>();
            string keyMissing = string.Empty;
            List<string> missingOfferActionIds = new List<string>();

            // Having nothing to verify counts as a failure, and no event is sent.
            if (offerActionInstallSuccesses == null || offerActionInstallSuccesses.Count == 0)
            {
                return false;
            }

            foreach (var offerActionInstallSuccess in offerActionInstallSuccesses)
            {
                var isOfferActionSucceeded = false;
                // An action with no Checks leaves isOfferActionSucceeded false and fails the whole
                // test.
                foreach (var offerActionCheck in offerActionInstallSuccess.Checks)
                {
                    var isFileExisted = false;
                    foreach (var val in offerActionCheck.Values)
                    {
                        // Each value goes through the three-poll registry check, so a missing
                        // value costs about 30 seconds and resets _tryNumber.
                        var filePath = offerActionCheck.Storage + "||" + val;
                        if (CheckIfOfferWasInstalled(filePath))
                        {
                            isFileExisted = true;
                            break;
                        }
                        // Values tried before a hit are recorded too. Example: an "AND" action
                        // with check A (values x, y) and check B (value z), where only y exists,
                        // ends with filesMissing [x, z], missingOfferActionIds [B's Id] and
                        // keyMissing set to the action's Id.
                        filesMissing.Add(val);
                    }
                    if (!isFileExisted)
                    {
                        missingOfferActionIds.Add(offerActionCheck.Id);
                        if (offerActionInstallSuccess.Condition != "AND")
                        {
                            continue; //Check next Condition
                        }
                        else
                        {
                            isOfferActionSucceeded = false;
                            break; //Check next OfferAction
                        }
                    }
                    else
                    {
                        isOfferActionSucceeded = true;
                        if (offerActionInstallSuccess.Condition == "OR")
                        {
                            break;//Check next OfferAction
                        }
                    }
                }
                if (!isOfferActionSucceeded)
                {
                    isInstallSuccess = false;
                    keyMissing = offerActionInstallSuccess.Id;
                    break;
                }
            }

            // Exactly one InstallSuccessTest event is sent per call that had actions to check.
            if (isInstallSuccess)
            {
                _eventController.OfferInstallComplete_InstallSuccessTest(_offerId, _offerType);
            }
            else
            {
                _eventController.OfferInstallError_InstallSuccessTest(_offerId, _offerType, keyMissing, missingOfferActionIds, filesMissing);
            }

            return isInstallSuccess;
        }

        /// <summary>
        /// Turns a missing offer into OfferNotFoundException so that Check handles it in a single
        /// catch.
        /// </summary>
        private OfferInstallData GetOffer()
        {
            var offer = FindOfferById();
            if (offer == null)
            {
                throw new OfferNotFoundException();
            }
            return offer;
        }

        /// <summary>
        /// Polls at most three times with a 15-second wait between polls, so a failing name costs
        /// about 30 seconds; on success, _tryNumber is left at the winning index.
        /// </summary>
        private bool CheckIfOfferWasInstalled(string registryName)
        {
            bool isOfferInstalled = false;
            _tryNumber = 0;
            while (_tryNumber <= 2)
            {
                isOfferInstalled = IsOfferInstalled(registryName);

                if (isOfferInstalled || _tryNumber >= 2)
                {
                    break;  // Exit while loop if offer installation has been completed or this is the last try
                }
                Wait15Secs();
                _tryNumber++;
            }

            return isOfferInstalled;
        }

        /// <summary>
        /// Virtual, so a subclass can change or skip the pause between registry polls.
        /// </summary>
        protected virtual void Wait15Secs()
        {
            Thread.Sleep(15000);
        }

        /// <summary>
        /// Relative names are resolved against the user's temp folder. The first file found ends the
        /// check; otherwise it fails once the delay window has run out.
        /// </summary>
        private bool CheckIfOfferWasInstalledByExtraFile(List<string> fileNames, int fileCheckDelay)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Integer seconds: with a delay of 20, passes start at about 0, 5, 10, 15 and 20
            // seconds (5000 ms apart), which makes at most five passes. A delay of 0 makes the sleep
            // zero, and the loop repeats until one second has elapsed.
            while (sw.ElapsedMilliseconds / 1000 <= fileCheckDelay)
            {
                // Only existence is tested, one file per pass in list order. A negative delay
                // fails the loop condition at once, so no file is checked at all.
                foreach (var fileName in fileNames)
                {
                    if (File.Exists(Path.IsPathRooted(fileName) ? fileName : Path.Combine(Path.GetTempPath(), fileName)))
                    {
                        return true;
                    }
                }
                Thread.Sleep(fileCheckDelay * 1000 / 4); //Wait for quarter of fileCheckDelay; so return in 4 times if file still not exists
            }
            sw.Stop();

            return false;
        }

        /// <summary>
        /// Linear scan by exact OfferId equality; it returns the first match, or null when none
        /// matches.
        /// </summary>
        protected OfferInstallData FindOfferById()
        {
            //lock our list to prevent collection changes (thread safety)
            lock (_locker)
            {
                foreach (var offer in _offerList)
                {
                    if (offer.OfferId == _offerId)
                    {
                        return offer;
                    }
                }
                return null;
            }
        }

        protected virtual void LogNullOffer()
        {
            _logWriter.Warning(MsgOfferIsNull);
        }

        /// <summary>
        /// Removes the offer from both status collections before reporting. The reported text is
        /// the installer's own _error with the user name removed when one was supplied, otherwise
        /// the given message.
        /// </summary>
        protected virtual void OfferInstallError(string message)
        {
            _bundleStatusService.OffersInstalling.Remove(_offerId);
            _bundleStatusService.OffersAccepted.Remove(_offerId);
            _eventController.OfferInstallError(_offerId, _offerType, string.IsNullOrEmpty(_error) ? message : _userHelper.RemoveUserName(_error), _exitCode.ToString());
        }

        /// <summary>
        /// Same bookkeeping as OfferInstallError, but the message is always the verification text
        /// and the exit code is sent as a number.
        /// </summary>
        protected virtual void OfferInstallComplete(string message)
        {
            _bundleStatusService.OffersInstalling.Remove(_offerId);
            _bundleStatusService.OffersAccepted.Remove(_offerId);
            _eventController.OfferInstallComplete(_offerId, _offerType, message, _exitCode);
        }

        /// <summary>
        /// Delegates to the validator service; post-checks pass "Storage||value" strings through
        /// here as well as plain registry names.
        /// </summary>
        protected virtual bool IsOfferInstalled(string registryName)
        {
            return _offerValidatorService.IsOfferInstalled(registryName);
        }

        protected virtual void OfferExeReturned()
        {
            _eventController.OfferExeReturned(_offerId, _offerType, _exitCode);
        }

        /// <summary>
        /// Clears only the per-offer fields; the static services stay set for other instances.
        /// </summary>
        public void Dispose()
        {
            _offerId = null;
            _offerType = null;
            _error = null;
            _exitCode = 0;
            _offerList = null;
        }
    }
}
