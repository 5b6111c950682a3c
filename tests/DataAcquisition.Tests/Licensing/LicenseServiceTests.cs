/*
 * Checks LicenseService's trial and licence import against a temporary data folder. Each call to
 * Start builds a new service over the folder and validates it, acting as one application start.
 * RecordFirstStart overwrites trial.dat so the trial's first start can be placed days in the past
 * or the future. Because the trial is counted from that recorded start, restarts keep the same
 * expiry, and moving the start changes the days left.
 */
using System;
using System.Globalization;
using System.IO;
using DataAcquisition.Services.Licensing;
using Xunit;

namespace DataAcquisition.Tests.Licensing
{
    /// <summary>The trial, its expiry and licence imports, on a temporary data folder.</summary>
    public class LicenseServiceTests
    {
        private static LicenseService Start(TempFolder folder)
        {
            var service = new LicenseService(folder.Path);
            service.LoadAndValidateLicense();
            return service;
        }

        /// <summary>
        /// Writes the first start in the round-trip "o" format with invariant culture, replacing
        /// whatever the service recorded.
        /// </summary>
        private static void RecordFirstStart(TempFolder folder, DateTime firstStart)
            => File.WriteAllText(Path.Combine(folder.Path, "trial.dat"), firstStart.ToString("o", CultureInfo.InvariantCulture));

        [Fact]
        public void FirstStart_RunsTheTrialCountedFromThatStart()
        {
            using var folder = new TempFolder();
            var first = Start(folder);

            Assert.True(first.IsTrial);
            Assert.False(first.IsExpired);
            Assert.True(first.CanStartAcquisition);
            Assert.Equal("", first.AcquisitionBlockedReason);
            Assert.Equal("TRIAL", first.CurrentLicense.LicenseId);
            Assert.Equal(14, first.CurrentLicense.DaysRemaining); // whole days left, as the licence page counts them
            Assert.True(first.IsFeatureEnabled("DataAcquisition"));

            var restarted = Start(folder);
            // A second start reads the recorded first start, so the expiry does not move.
            Assert.Equal(first.CurrentLicense.ExpirationDate, restarted.CurrentLicense.ExpirationDate);

            RecordFirstStart(folder, DateTime.Now.AddDays(-4));
            // A first start 4 days ago leaves 14 − 4 = 10 whole days.
            Assert.Equal(10, Start(folder).CurrentLicense.DaysRemaining);
        }

        /// <summary>
        /// −16 lies past the 14 trial days counted from the first start; +3 places the first start
        /// after today.
        /// </summary>
        [Theory]
        [InlineData(-16)]
        [InlineData(3)] // a clock set back before the first start
        public void TrialOutsideItsDays_BlocksAcquisition(int firstStartDaysFromNow)
        {
            using var folder = new TempFolder();
            RecordFirstStart(folder, DateTime.Now.AddDays(firstStartDaysFromNow));
            var service = Start(folder);

            Assert.True(service.IsExpired);
            Assert.False(service.IsTrial);
            Assert.Equal("TRIAL_EXPIRED", service.CurrentLicense.LicenseId);
            Assert.False(service.CanStartAcquisition);
            Assert.Contains("trial period has expired", service.AcquisitionBlockedReason);
            // What LicenseGuard.CheckAndNotify asks before it refuses and shows the reason.
            Assert.False(service.IsFeatureEnabled("DataAcquisition"));
            Assert.Equal(service.AcquisitionBlockedReason, service.GetFeatureBlockedReason("DataAcquisition"));
            Assert.Empty(service.GetEnabledApplications());
        }

        [Fact]
        public void Import_RefusesAnUnverifiedOrMissingFile_AndKeepsTheTrial()
        {
            using var folder = new TempFolder();
            var service = Start(folder);
            string forged = Path.Combine(folder.Path, "forged.lic");
            // The file names this machine, a far expiry and the feature, so its signature, which
            // does not verify against the content, is left as the only reason to refuse it.
            File.WriteAllText(forged,
                "{\"License\":{\"LicenseId\":\"L-1\",\"LicensedTo\":\"Bench\",\"MachineId\":\"" + service.GetCurrentMachineId() +
                "\",\"ExpirationDate\":\"2099-01-01T00:00:00\",\"Features\":[\"DataAcquisition\"]},\"Signature\":\"AAAA\"}");

            var refused = service.ImportLicenseFile(forged);
            Assert.False(refused.IsValid);
            Assert.Equal("The license signature could not be verified.", refused.Message);

            var missing = service.ImportLicenseFile(Path.Combine(folder.Path, "absent.lic"));
            Assert.False(missing.IsValid);
            Assert.StartsWith("License file not found", missing.Message);

            // A refused import still reports the trial status and writes no license.lic, so the
            // next start runs the trial again.
            Assert.Equal(LicenseStatus.Trial, refused.Status);
            Assert.True(service.IsTrial);
            Assert.False(File.Exists(Path.Combine(folder.Path, "license.lic")));
            Assert.True(Start(folder).IsTrial);
        }
    }
}
