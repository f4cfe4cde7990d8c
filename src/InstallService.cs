/*
 * Installs a single offer in three steps. It enters the offer in the shared OffersInstalling map,
 * downloads the installer into the temp folder under the file name taken from its URL, then runs
 * it with the offer's arguments and waits for it to exit. The exit code, or the message of
 * whatever failed, then goes to an OfferInstallationChecker along with the services, and the
 * checker's verdict becomes a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using OfferServiceBLL.Interfaces;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL.Service
{
    /// <summary>
    /// Installs one offer: downloads its installer, runs it and verifies the install with
    /// OfferInstallationChecker.
    /// </summary>
    public class InstallService
    {
        /// <summary>
        /// The full offer list, handed on to the checker.
        /// </summary>
        private readonly List<OfferInstallData> _offersInstallData;
        private readonly IEventController _eventController;
        private readonly IExceptionHandler _exceptionHandler;
        private readonly ILogWriter _logWriter;
        private readonly IBundleStatusService _bundleStatusService;
        private readonly IIOExtensions _ioExtensions;
        private readonly IOfferValidatorService _offerValidatorService;
        private readonly IUserHelper _userHelper;
        private readonly IWebExtensions _webExtensions;
        private readonly IUrlHelper _urlHelper;

        public InstallService(
            List<OfferInstallData> offersInstallData,
            IEventController eventController,
            IExceptionHandler exceptionHandler,
            ILogWriter logWriter,
            IBundleStatusService bundleStatusService,
            IIOExtensions ioExtensions,
            IOfferValidatorService offerValidatorService,
            IUserHelper userHelper,
            IWebExtensions webExtensions,
            IUrlHelper urlHelper)
        {
            _offersInstallData = offersInstallData;
            _eventController = eventController;
            _exceptionHandler = exceptionHandler;
            _logWriter = logWriter;
            _bundleStatusService = bundleStatusService;
            _ioExtensions = ioExtensions;
            _offerValidatorService = offerValidatorService;
            _userHelper = userHelper;
            _webExtensions = webExtensions;
            _urlHelper = urlHelper;
        }

        /// <summary>
        /// A failed download or start becomes the checker's error, with exit code -1. The checker
        /// removes the offer from OffersInstalling whatever the outcome.
        /// </summary>
        public string Install(OfferInstallData offerInstallData)
        {
            // Add, so an id already present throws ArgumentException here, before the try, and
            // that reaches the caller instead of the checker.
            _bundleStatusService.OffersInstalling.Add(offerInstallData.OfferId, offerInstallData.OfferType.ToString());
            string error = null;
            int exitCode;
            try
            {
                var filePath = Path.Combine(Path.GetTempPath(), _urlHelper.GetFileName(offerInstallData.DownloadUrl));
                _webExtensions.DownloadFile(offerInstallData.DownloadUrl, filePath);
                // UseShellExecute false runs the downloaded file directly as an executable, with
                // InstallArguments as one command-line string.
                using (var process = Process.Start(new ProcessStartInfo(filePath, offerInstallData.InstallArguments) { UseShellExecute = false }))
                {
                    // Blocks with no timeout until the installer exits.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception exception)
            {
                // Any failure in download, start or wait lands here; only the message is kept.
                error = exception.Message;
                // -1 stands for no exit code; the checker receives it with the error text.
                exitCode = -1;
            }

            using (var checker = new OfferInstallationChecker(offerInstallData.OfferId, error, exitCode, _offersInstallData,
                _bundleStatusService, _eventController, _logWriter, _offerValidatorService, _userHelper))
            {
                // E.g. "OfferId: a, installed: True"; the checker is disposed after Check returns.
                return $"OfferId: {offerInstallData.OfferId}, installed: {checker.Check()}";
            }
        }
    }
}
