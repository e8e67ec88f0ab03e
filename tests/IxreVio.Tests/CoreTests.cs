// Rules of the start path, settings, history, display, unattended access and file offers.
using System.Text.Json;

namespace IxreVio.Tests;

public class CoreTests
{
    /// <summary>
    /// Serializes an identity with a fresh device GUID, so each test case varies only the public id
    /// and the secret that the parser checks.
    /// </summary>
    private static string Stored(string publicId, string secret)
    {
        var identity = new DeviceIdentity { Device = Guid.NewGuid().ToString(), PublicId = publicId, Secret = secret };
        return JsonSerializer.Serialize(identity);
    }

    [Fact]
    public void StoredIdentityLoadsAndBadIdsOrSecretsAreRefused()
    {
        // A 64-character secret is the accepted shape here, while the three-character "xyz" below
        // is refused.
        var secret = new string('a', 64);
        Assert.Equal("1234567890", DeviceIdentity.ParseStored(Stored("1234567890", secret)).PublicId);
        // A ten-digit id passes, but a leading zero or only nine digits makes ParseStored throw
        // InvalidDataException rather than load a partial identity.
        Assert.Throws<InvalidDataException>(() => DeviceIdentity.ParseStored(Stored("0234567890", secret)));
        Assert.Throws<InvalidDataException>(() => DeviceIdentity.ParseStored(Stored("123456789", secret)));
        Assert.Throws<InvalidDataException>(() => DeviceIdentity.ParseStored(Stored("1234567890", "xyz")));
    }

    [Fact]
    public void NetworkPreferencesRoundTripAndPickTheProxyPerMode()
    {
        // Save writes to the shared settings store, and Load below reads the same store back.
        new NetworkPreferences { Mode = "manual", ProxyAddress = "127.0.0.1:7890", RelayMode = "iran" }.Save();
        var loaded = NetworkPreferences.Load();
        Assert.Equal(("manual", "iran"), (loaded.Mode, loaded.RelayMode));
        var target = new Uri("wss://relay.test/ws");
        // In manual mode with the second argument false, the socket gets the saved proxy as an
        // http URI. With true, GetProxy returns the target itself, meaning no proxy is used.
        Assert.Equal(new Uri("http://127.0.0.1:7890/"), loaded.ForWebSocket(target, false).GetProxy(target));
        Assert.Equal(target, loaded.ForWebSocket(target, true).GetProxy(target));
        Assert.Equal(target, new NetworkPreferences { Mode = "direct" }.ForWebSocket(target, false).GetProxy(target));
        // Save checks the proxy address: an ftp scheme makes Save throw ArgumentException.
        Assert.Throws<ArgumentException>(() => new NetworkPreferences { Mode = "manual", ProxyAddress = "ftp://x" }.Save());
        // Saving a default instance keeps the manual proxy from lingering for later tests that
        // read the same store.
        new NetworkPreferences().Save();
    }

    [Fact]
    public void RelayCandidatesFollowTheRelayMode()
    {
        // Relay mode "iran" leaves only the Iran relay, even when the Cloudflare relay is
        // preferred. With default preferences, the preferred relay comes first and the other
        // follows. An unknown relay falls back to Cloudflare first.
        Assert.Equal(new[] { RelayRoute.IranRelay }, RelayRoute.Candidates(RelayRoute.CloudflareRelay, "", new NetworkPreferences { RelayMode = "iran" }));
        Assert.Equal(new[] { RelayRoute.IranRelay, RelayRoute.CloudflareRelay }, RelayRoute.Candidates(RelayRoute.IranRelay, "", new NetworkPreferences()));
        Assert.Equal(new[] { RelayRoute.CloudflareRelay, RelayRoute.IranRelay }, RelayRoute.Candidates("wss://unknown.test", "", new NetworkPreferences()));
    }

    [Fact]
    public void HistorySurvivesAReloadAndFillsTheRecentCardsOfANewWindow()
    {
        // The history store is shared with other runs, so the check below uses Contains for the
        // remote entry.
        var history = ConnectionHistory.Load();
        history.Record("1234567890", "remote", "1234567890");
        history.Record("127.0.0.1:39455", "lan", "127.0.0.1:39455");
        var reloaded = ConnectionHistory.Load();
        Assert.Contains(reloaded.Entries, x => x.Key == "1234567890" && x.Kind == "remote");
        // The entry recorded last comes back first.
        Assert.Equal("127.0.0.1:39455", reloaded.Entries.First().Key);
        // A new window fills its recent cards from the saved history.
        using var form = new MainForm(DeviceIdentity.Load(), new ApprovedControlApi());
        var grid = form.Controls.Find("RecentCardGrid", true).Single();
        string Texts(System.Windows.Forms.Control c) => string.Concat(NetworkTests.Descendants(c).Select(x => x.Text));
        // Cards show ids in Persian digits, so the expected text is converted the same way.
        Assert.Contains(QuavofenDisplay.FaDigits("1234567890"), Texts(grid));
        // Typing into the filter narrows the cards: "39455" matches only the LAN address, which
        // drops the remote id's card.
        form.Controls.Find("HistoryFilter", true).Single().Text = "39455";
        Assert.DoesNotContain(QuavofenDisplay.FaDigits("1234567890"), Texts(grid));
        Assert.Contains(QuavofenDisplay.FaDigits("127.0.0.1:39455"), Texts(grid));
    }

    [Fact]
    public void DisplayDigitsConvertBothWays()
    {
        // The input mixes two Eastern digit forms, and both map back to ASCII.
        Assert.Equal("1234567890", QuavofenDisplay.AsciiDigits("۱۲۳۴۵۶٧٨٩٠"));
        Assert.Equal("۱۲۳", QuavofenDisplay.FaDigits("123"));
        Assert.Equal("1234567890", QuavofenDisplay.AsciiDigits(QuavofenDisplay.GroupId("1234567890").Replace(" ", "")));
        // Ten digits are grouped in threes from the left, so the last group holds a single digit:
        // 123 456 789 0.
        Assert.Equal("۱۲۳ ۴۵۶ ۷۸۹ ۰", QuavofenDisplay.GroupId("1234567890"));
    }

    [Fact]
    public void UnattendedPasswordVerifiesOnlyTheRightProof()
    {
        UnattendedAccess.Load().Configure("correct horse");
        var access = UnattendedAccess.Load();
        // The proof mixes the password with the stored salt and a fresh nonce. Only the configured
        // password yields a proof that verifies.
        var nonce = UnattendedAccess.RandomNonce();
        Assert.True(access.Enabled);
        Assert.True(access.VerifyProof(nonce, UnattendedAccess.ComputeProof("correct horse", access.Salt, nonce)));
        Assert.False(access.VerifyProof(nonce, UnattendedAccess.ComputeProof("wrong horse", access.Salt, nonce)));
        access.Disable();
        Assert.False(UnattendedAccess.Load().Enabled);
    }

    [Fact]
    public void AttemptLimiterLocksAfterFiveFailuresAndKeepsTheLockOnReload()
    {
        // The temp file is deleted at once so the limiter starts with no saved state.
        var path = Path.GetTempFileName(); File.Delete(path);
        var limiter = new PasswordAttemptLimiter(path);
        for (var i = 0; i < 4; i++) limiter.RecordFailure();
        // A success clears the four failures, so the next four still leave the limiter unblocked
        // and only the fifth in a row blocks it.
        limiter.RecordSuccess();
        for (var i = 0; i < 4; i++) limiter.RecordFailure();
        Assert.False(limiter.IsBlocked);
        limiter.RecordFailure();
        Assert.True(limiter.IsBlocked);
        // The lock is written to the file, so a new limiter on the same path is still blocked.
        Assert.True(new PasswordAttemptLimiter(path).IsBlocked);
        File.WriteAllText(path, "garbage");
        // A file that cannot be read as limiter state also leaves the limiter blocked.
        Assert.True(new PasswordAttemptLimiter(path).IsBlocked);
    }

    [Fact]
    public void VersionPolicyBlocksOnlyBelowAPublishedMandatoryMinimum()
    {
        // Only the first case is forced: the minimum is above the running version, and the policy
        // is mandatory and published. A lower minimum, or an unpublished policy, is not forced.
        Assert.True(VersionGate.IsForced(new("2.0.0", "2.0.0", true, true, ""), "1.0.0"));
        Assert.False(VersionGate.IsForced(new("2.0.0", "0.9.0", true, true, ""), "1.0.0"));
        Assert.False(VersionGate.IsForced(new("2.0.0", "2.0.0", true, false, ""), "1.0.0"));
        // A newer latest version is reported even with a preview suffix and mandatory false.
        Assert.True(VersionGate.NewRelease(new("1.0.1-preview", "0.1.0", false, true, ""), "1.0.0"));
    }

    [Fact]
    public void FileOffersKeepToNameIdHashAndSizeRules()
    {
        // The id uses the dashless 32-character GUID form, and the hash is 64 hex characters.
        string id = Guid.NewGuid().ToString("N"), hash = new string('f', 64);
        Assert.True(FileTransferSecurity.ValidOffer("report.pdf", id, hash, 10, 100));
        // A name with a parent-directory part, a size over the limit (101 against 100), a dashed
        // GUID and a short hash are each refused on their own.
        Assert.False(FileTransferSecurity.ValidOffer("../report.pdf", id, hash, 10, 100));
        Assert.False(FileTransferSecurity.ValidOffer("report.pdf", id, hash, 101, 100));
        Assert.False(FileTransferSecurity.ValidOffer("report.pdf", Guid.NewGuid().ToString(), hash, 10, 100));
        Assert.False(FileTransferSecurity.ValidOffer("report.pdf", id, "abc", 10, 100));
    }
}
