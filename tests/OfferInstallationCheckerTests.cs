/*
 * Tests OfferInstallationChecker directly against one offer "o" with RegistryName "reg". They
 * check which source verifies an install: the registry name, the exit code, extra files, or
 * post-check actions. They also check the exact event lines sent, how often the validator is
 * asked, and that the offer leaves OffersInstalling. A subclass removes the 15-second wait so runs
 * do not sleep. xUnit builds a new instance per test, so _fakes and _offer start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OfferServiceBLL.Service;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;
using Xunit;

namespace OfferServiceBLL.Tests
{
    public class OfferInstallationCheckerTests
    {
        private readonly Fakes _fakes = new Fakes();
        /// <summary>
        /// Tests change this offer in place, so later Check calls in the same test see earlier
        /// changes.
        /// </summary>
        private readonly OfferInstallData _offer = new OfferInstallData { OfferId = "o", OfferType = "Bundle", RegistryName = "reg" };

        /// <summary>
        /// Overrides the checker's protected Wait15Secs so the retry passes run without pausing.
        /// </summary>
        private class NoWaitChecker : OfferInstallationChecker
        {
            public NoWaitChecker(string offerId, string error, int exitCode, List<OfferInstallData> offers, Fakes fakes)
                : base(offerId, error, exitCode, offers, fakes, fakes, fakes, fakes, fakes)
            {
            }

            protected override void Wait15Secs()
            {
            }
        }

        /// <summary>
        /// Each call builds a new checker over a list holding only _offer; offerId defaults to "o",
        /// and any other id matches nothing.
        /// </summary>
        private bool Check(int exitCode, string error = null, string offerId = "o") =>
            new NoWaitChecker(offerId, error, exitCode, new List<OfferInstallData> { _offer }, _fakes).Check();

        /// <summary>
        /// Registry found gives one lookup and "try 1"; registry missed with exit code 0 is
        /// verified by the code; registry missed with 3 fails.
        /// </summary>
        [Theory]
        [InlineData(true, 3, true, "OfferInstallComplete o Bundle Verified by registry key from Add/Remove programs. try 1 3")]
        [InlineData(false, 0, true, "OfferInstallComplete o Bundle Verified by exit code. 0")]
        [InlineData(false, 3, false, "OfferInstallError o Bundle Cannot verify whether the offer is installed. 3")]
        public void Check_ByRegistryNameThenExitCode(bool inRegistry, int exitCode, bool verified, string expected)
        {
            var lookups = 0;
            _fakes.Installed = registryName =>
            {
                lookups++;
                return inRegistry;
            };
            // Pre-filled so the test can see the checker take "o" out again.
            _fakes.OffersInstalling.Add("o", "Bundle");

            Assert.Equal(verified, Check(exitCode));
            Assert.Equal(new[] { $"OfferExeReturned o Bundle {exitCode}", expected }, _fakes.Events);
            // A miss is retried, three lookups in all, before the exit code is used.
            Assert.Equal(inRegistry ? 1 : 3, lookups);
            Assert.Empty(_fakes.OffersInstalling);
        }

        [Fact]
        public void Check_SendsTheInstallersErrorWithoutTheUserName()
        {
            _fakes.Installed = registryName => false;

            // -1 with an error text is what InstallService passes on a failed download; the
            // account name is expected as "<user>".
            Assert.False(Check(-1, $"access denied to /home/{Environment.UserName}/setup.exe"));
            Assert.Contains("OfferInstallError o Bundle access denied to /home/<user>/setup.exe -1", _fakes.Events);
        }

        [Fact]
        public void Check_ExtraFileFoundOrNot()
        {
            // A unique name so runs never meet each other's leftover files.
            var file = Guid.NewGuid().ToString("N") + ".txt";
            _offer.DoExtraFileCheck = true;
            _offer.FilesToCheck = new List<string> { Path.Combine(Path.GetTempPath(), file) };

            // The registry is found by the default fake, but the file is absent, so the verdict is
            // false.
            Assert.False(Check(0));
            File.WriteAllText(Path.Combine(Path.GetTempPath(), file), "");
            // Now the registry misses on all three tries and the exit code is 0, so the found file
            // decides, reported with "try 3".
            _fakes.Installed = registryName => false;
            _offer.FileCheckDelay = 10;
            var watch = Stopwatch.StartNew();
            Assert.True(Check(0));
            // Found on the first pass, so the rest of the delay is not waited out.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
            // Deleted before the event check, so a mismatch there still removes the file.
            File.Delete(Path.Combine(Path.GetTempPath(), file));

            Assert.Equal(new[]
            {
                "OfferExeReturned o Bundle 0",
                "OfferInstallError o Bundle Failed to verify by extra file defined by advertiser but RegKey was success. 0",
                "OfferExeReturned o Bundle 0",
                "OfferInstallComplete o Bundle Success to verify by extra file defined by advertiser and ExitCode was success. try 3 0",
            }, _fakes.Events);
        }

        /// <summary>
        /// Each check string is both the check's id and, split at '+', its values: "gone+gone2"
        /// gives values "gone" and "gone2", all with File storage.
        /// </summary>
        private static OfferActionInstallSuccess Action(string id, string condition, params string[] checks) =>
            new OfferActionInstallSuccess
            {
                Id = id,
                Condition = condition,
                Checks = checks.Select(c => new OfferActionCheck { Id = c, Storage = "File", Values = c.Split('+').ToList() }).ToList()
            };

        [Fact]
        public void Check_PostChecksReplaceTheVerdict()
        {
            // Present: "reg", "File||here" and "File||here2"; every "gone" value is absent.
            _fakes.Installed = registryName => registryName == "reg" || registryName.StartsWith("File||here");

            // OR: the first present check passes the action.
            _offer.Actions = new OfferActions { InstallSuccess = new List<OfferActionInstallSuccess> { Action("or", "OR", "gone", "here") } };
            Assert.True(Check(0));
            Assert.Contains("OfferInstallComplete_InstallSuccessTest o Bundle", _fakes.Events);

            // AND: the first absent check fails the action, and the walk stops there.
            _offer.Actions.InstallSuccess = new List<OfferActionInstallSuccess> { Action("and", "AND", "here", "gone+gone2", "here2"), Action("next", "OR", "gone3") };
            // False although "reg" was found: the failing AND action decides.
            Assert.False(Check(0));
            Assert.Contains("OfferInstallError_InstallSuccessTest o Bundle and gone+gone2 gone,gone2", _fakes.Events);
        }

        [Fact]
        public void Check_AnOfferNotInTheListSendsNothing()
        {
            // "other" is not in the list, so the checker only warns and reports nothing.
            Assert.False(Check(0, offerId: "other"));
            Assert.Equal(new[] { "Warning in OnOfferInstallationFinished , offer is null!" }, _fakes.Events);
        }
    }
}
