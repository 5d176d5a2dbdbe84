using System.Net.Http.Json;

namespace S3SyncCommon.Tests
{
    public class SettingsAndLicenceTests
    {
        [Fact]
        public async Task LicenceCallIsRefusedAndThrows()
        {
            // A refusal from this endpoint surfaces as an HttpRequestException rather than as a
            // result value.
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                SyncSettingHelper.CallExternalApiAsync(TestServices.StandInUrl + "/api/auth", "client", "key"));
        }

        [Fact]
        public async Task ManualSyncAuthorisationIsRefusedUntilTheTestSwitchesIt()
        {
            var url = TestServices.StandInUrl + "/api/manual-sync-auth";

            var refused = await SyncSettingHelper.CallManualSyncAuthAsync(url, "client", "key", "WS-01-abc123", -1);
            Assert.False(refused.isAuthorized);
            Assert.Equal("Manual sync is not included in your plan.", refused.message);

            // An address that refuses connections gives a not-authorised result with a "Could not
            // reach" message instead of throwing.
            var unreachable = await SyncSettingHelper.CallManualSyncAuthAsync("http://127.0.0.1:1/api/manual-sync-auth", "client", "key", "WS-01-abc123", -1);
            Assert.False(unreachable.isAuthorized);
            Assert.StartsWith("Could not reach", unreachable.message);

            using (var http = new HttpClient())
            {
                var control = await http.PostAsJsonAsync(TestServices.StandInUrl + "/control/manual-sync-auth", new { maxFileSizeMB = 25, imageOnly = true });
                control.EnsureSuccessStatusCode();
            }
            var authorised = await SyncSettingHelper.CallManualSyncAuthAsync(url, "client", "key", "WS-01-abc123", 120);
            Assert.Equal((true, 25, true), (authorised.isAuthorized, authorised.newMaxFileSizeMB, authorised.imageOnly));
        }

        [Fact]
        public void WorkstationNameKeepsLettersDigitsUnderscoreAndDash()
        {
            // The space, the dot and "!" are dropped, while "ü" stays because it is a letter.
            Assert.Equal("WS-01_Bürolocal", StringUtils.SanitizeWorkstationName("WS-01_Bü ro.local!"));
        }

        [Fact]
        public void RandomSuffixHasTheLengthAndOnlyLettersAndDigits()
        {
            var suffix = StringUtils.GenerateRandomString(6);
            Assert.Equal(6, suffix.Length);
            // Only ASCII letters and digits may appear, even though char.IsLetterOrDigit would
            // also accept other letters.
            Assert.All(suffix, c => Assert.True(char.IsAsciiLetterOrDigit(c)));
        }
    }
}
