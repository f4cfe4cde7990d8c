/*
 * Tests OfferInstallationService end to end through the Fakes. They cover which event each user
 * choice produces and in what order, and that only accepted offers install, with InstallLast ones
 * last. They also cover the AppEsteem flag, reporting when one install throws, and real runs of
 * OfferSetup.exe from the test folder, which writes registry keys and temp files. Most offers have
 * no DownloadUrl, so the checker gets exit code -1 and the fake validator alone decides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using OfferServiceBLL.Service;
using OfferServiceBLL.WizardFramework;
using Shared.Common.Constants;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;
using Xunit;

namespace OfferServiceBLL.Tests
{
    public class OfferInstallationServiceTests
    {
        private readonly Fakes _fakes = new Fakes();

        // As a caller builds it: the 9-argument constructor, which creates the library's UrlHelper.
        private OfferInstallationService NewService() =>
            new OfferInstallationService(_fakes, _fakes, _fakes, _fakes, _fakes, _fakes, _fakes, _fakes, _fakes);

        // With no DownloadUrl the download fails at once, and the fake validator decides the check.
        private static OfferInstallData Offer(string id, bool? shown = true, bool? accepted = null) =>
            new OfferInstallData { OfferId = id, OfferType = "Bundle", RegistryName = id, AllowToShow = shown, IsAccepted = accepted };

        [Fact]
        public void Install_ReportsEachChoiceAndInstallsTheAccepted()
        {
            var web = Offer("web", accepted: true);
            web.OfferInstallType = OfferInstallTypes.WebPageOffer;
            var skipped = Offer("skipped", shown: false);
            // 1 is SkippedAll in the enum and is expected as an OfferSkipped event.
            skipped.OfferRejectionReason = 1;
            var rejected = Offer("rejected", shown: false);
            // Expected as BundleOfferRejected carrying "7" and the RatePredictId.
            rejected.OfferRejectionReason = 7;
            rejected.RatePredictId = "rp";
            var accepted = Offer("accepted", accepted: true);
            // The only offer with a nonzero ShowOnceEachDays, and the only one expected to get
            // SetLastTimeOfferShown before OfferAccepted.
            accepted.ShowOnceEachDays = 3;
            var skipAll = Offer("skipall", accepted: false);
            skipAll.SkipAllClicked = true;
            skipAll.OfferRejectionReason = 1;
            skipAll.DeclineSource = "SkipAll";
            var declined = Offer("declined", accepted: false);
            declined.DeclineSource = "Decline";
            // Both are declined below; the expected SetAcceptedOffers line shows them removed and
            // "accepted" added.
            _fakes.OffersAccepted.Add("skipall", "Bundle");
            _fakes.OffersAccepted.Add("declined", "Bundle");

            // Neither the accepted web-page offer nor "none" (unshown, reason 0) is expected to
            // send any event.
            var result = NewService().Install(
                new List<OfferInstallData> { web, Offer("none", shown: false), skipped, rejected, accepted, skipAll, declined }, new WizardConfig());

            // The "0" in each choice line is OfferPageIndex; the skip-all line ends with a skipped
            // count of 2.
            Assert.Equal(new[]
            {
                "OfferSkipped skipped Bundle 0",
                "BundleOfferRejected 7 rejected Bundle rp",
                "SetLastTimeOfferShown accepted",
                "OfferAccepted accepted Bundle 0",
                "OfferDeclined skipall Bundle 0 SkipAll",
                "OfferSkipAll skipall Bundle 0 2",
                "OfferDeclined declined Bundle 0 Decline",
                "SetAcceptedOffers [accepted] accepted:[accepted]",
                "OfferExeReturned accepted Bundle -1",
                "OfferInstallComplete accepted Bundle Verified by registry key from Add/Remove programs. try 1 -1",
            }, _fakes.Events);
            Assert.Equal("OfferId: accepted, installed: True", result);
            Assert.Empty(_fakes.OffersInstalling);
        }

        [Fact]
        public void Install_SendsNoRejectionWhenToldNot_AndAcceptsOncePerOfferData()
        {
            // Already accepted before, so "a" is neither reported, listed in SetAcceptedOffers nor
            // installed.
            _fakes.OfferData.Add(new OfferData { OfferId = "a", HasBeenAccepted = true });
            var rejected = Offer("r", shown: false);
            rejected.OfferRejectionReason = 7;

            // With false, the unshown offer with reason 7 sends no BundleOfferRejected.
            var result = NewService().Install(new List<OfferInstallData> { rejected, Offer("a", accepted: true) }, new WizardConfig(), false);

            Assert.Equal(new[] { "SetAcceptedOffers [] accepted:[]" }, _fakes.Events);
            // Nothing installed gives an empty result string.
            Assert.Equal("", result);
        }

        [Fact]
        public void Install_AppEsteemFlowHandsOnTheInstallableOffers()
        {
            var config = new WizardConfig { SupportAppEsteemFlow = true };
            // Only accepted "a" is handed on by SetOfferInstallData; declined "b" is not.
            NewService().Install(new List<OfferInstallData> { Offer("a", accepted: true), Offer("b", accepted: false) }, config);
            Assert.True(config.AppEsteemFlowEnable);
            Assert.Contains("SetOfferInstallData a", _fakes.Events);

            // Nothing installable clears the flag, and nothing is handed on.
            _fakes.Events.Clear();
            // The same config object is reused, so the true left by the first run must be cleared.
            NewService().Install(new List<OfferInstallData> { Offer("c", accepted: false) }, config);
            Assert.False(config.AppEsteemFlowEnable);
            Assert.DoesNotContain(_fakes.Events, e => e.StartsWith("SetOfferInstallData"));
        }

        [Fact]
        public void Install_InstallsTheRegularBatchThenTheInstallLastBatch()
        {
            var last = Offer("last", accepted: true);
            last.InstallLast = true;
            var a = Offer("a", accepted: true);
            var b = Offer("b", accepted: true);
            var offers = new List<OfferInstallData> { a, last, b };
            var service = NewService();

            var result = service.Install(offers, new WizardConfig());

            // Result lines are joined by "\n": the regular batch in list order, then the
            // InstallLast batch.
            Assert.Equal("OfferId: a, installed: True\nOfferId: b, installed: True\nOfferId: last, installed: True", result);
            Assert.Equal(new[] { "a", "b", "last" }, service.GetOfferTasks.Keys);

            // Called again on the same list: the offers now declined or skipped are not installed.
            a.IsAccepted = b.IsAccepted = false;
            b.SkipAllClicked = true;
            Assert.Equal("OfferId: last, installed: True", service.Install(offers, new WizardConfig()));
            // The keys still include a and b from the first run.
            Assert.Equal(new[] { "a", "b", "last" }, service.GetOfferTasks.Keys);
        }

        [Fact]
        public void Install_ReportsAFailingInstallAndCollectsTheRest()
        {
            // The validator throws for "bad", so its checker does not finish; the error is
            // expected as code 25, with an empty message and fatal set.
            _fakes.Installed = registryName => registryName == "bad" ? throw new InvalidOperationException("validator down") : true;

            var result = NewService().Install(new List<OfferInstallData> { Offer("bad", accepted: true), Offer("a", accepted: true) }, new WizardConfig());

            Assert.Contains("BundleInstallError validator down 25  True", _fakes.Events);
            Assert.Equal("OfferId: a, installed: True", result);
            // Only the checker takes an offer out of OffersInstalling, and it never got to "bad".
            Assert.Equal(new[] { "bad" }, _fakes.OffersInstalling.Keys);
        }

        [Fact]
        public void Install_DownloadsRunsAndVerifiesTheInstaller()
        {
            const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            // A unique key name so runs never clash in the registry.
            var name = "OfferSetupTest" + Guid.NewGuid().ToString("N");
            // Reads the Uninstall key under HKCU just as CallerServices does.
            _fakes.Installed = registryName => Registry.CurrentUser.OpenSubKey(uninstallKey + registryName) != null;
            var offer = Offer("setup", accepted: true);
            offer.RegistryName = name;
            // An absolute file URI with a query; the query is dropped from the saved name, so it
            // lands in the temp folder as OfferSetup.exe.
            offer.DownloadUrl = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OfferSetup.exe")).AbsoluteUri + "?campaign=1";
            // OfferSetup creates the Uninstall key for name and exits with 3.
            offer.InstallArguments = $"--name {name} --exit 3";

            var result = NewService().Install(new List<OfferInstallData> { offer }, new WizardConfig());
            // Removed before the assertions so a failed one still cleans up; it throws if the key
            // was never created.
            Registry.CurrentUser.DeleteSubKeyTree(uninstallKey + name);

            // Verified by the registry key despite exit code 3.
            Assert.Equal("OfferId: setup, installed: True", result);
            Assert.Contains("OfferExeReturned setup Bundle 3", _fakes.Events);
            Assert.Empty(_fakes.OffersInstalling);
        }

        [Fact]
        public void Install_VerifiesByExtraFileAndPostChecks()
        {
            var file = Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(Path.Combine(Path.GetTempPath(), file), "");
            var offer = Offer("checked", accepted: true);
            offer.DoExtraFileCheck = true;
            // A bare name, looked for in the temp folder.
            offer.FilesToCheck = new List<string> { file };
            offer.Actions = new OfferActions
            {
                InstallSuccess = new List<OfferActionInstallSuccess>
                {
                    new OfferActionInstallSuccess
                    {
                        // An AND action with one File check on the same file; the default fake
                        // validator reports any value present.
                        Id = "act", Condition = "AND",
                        Checks = new List<OfferActionCheck> { new OfferActionCheck { Id = "c", Storage = "File", Values = new List<string> { file } } }
                    }
                }
            };

            var result = NewService().Install(new List<OfferInstallData> { offer }, new WizardConfig());
            File.Delete(Path.Combine(Path.GetTempPath(), file));

            Assert.Equal("OfferId: checked, installed: True", result);
            // -1 because the offer has no DownloadUrl; the registry and the extra file both
            // confirm it.
            Assert.Contains("OfferInstallComplete checked Bundle Success to verify by extra file defined by advertiser and RegKey was success. try 1 -1", _fakes.Events);
            Assert.Contains("OfferInstallComplete_InstallSuccessTest checked Bundle", _fakes.Events);
        }

        // The plain checker waits 15 s twice when the registry lookup misses: 30 s.
        [Fact]
        public void Install_AFailedDownloadIsTheCheckersError()
        {
            // The registry always misses, so the real retry waits happen.
            _fakes.Installed = registryName => false;
            var offer = Offer("dl", accepted: true);
            // A file URI into a folder that does not exist, so the download throws.
            offer.DownloadUrl = "file:///no-such-folder/OfferSetup.exe";

            var result = NewService().Install(new List<OfferInstallData> { offer }, new WizardConfig());

            Assert.Equal("OfferId: dl, installed: False", result);
            var error = Assert.Single(_fakes.Events, e => e.StartsWith("OfferInstallError dl"));
            // The message must mention the folder and end with exit code -1.
            Assert.Matches("^OfferInstallError dl Bundle .*no-such-folder.* -1$", error);
            // Emptied even though the install failed.
            Assert.Empty(_fakes.OffersInstalling);
        }
    }
}
