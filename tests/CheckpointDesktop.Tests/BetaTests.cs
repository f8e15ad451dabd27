using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CheckpointDesktop.Tests
{
    public class BetaTests
    {
        private const string Account = "rPEPPER7kfTD9w2To4CQk6UCfuHM9c6GDY";
        private static readonly DateTime Start = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>A ledger that answers with the given trustline balance (none when null) at a ledger index.</summary>
        private sealed class Ledger
        {
            internal string Balance = "5";
            internal long Index = 100;
            internal string Hash = new string('a', 64);
            internal Task<string> Answer(string request)
            {
                string lines = Balance == null ? "" : "{\"account\":\"" + BetaAccessStore.Issuer + "\",\"currency\":\"" + BetaAccessStore.Currency + "\",\"balance\":\"" + Balance + "\"}";
                return Task.FromResult("{\"result\":{\"status\":\"success\",\"account\":\"" + Account + "\",\"validated\":true,\"ledger_index\":" + Index + ",\"ledger_hash\":\"" + Hash + "\",\"lines\":[" + lines + "]}}");
            }
        }

        private static string AccessFile(string folder, string challenge, DateTime observed)
        {
            string file = Path.Combine(folder, "access-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{\"schema\":\"" + BetaAccessStore.ReceiptSchema + "\",\"challenge\":\"" + challenge + "\",\"account\":\"" + Account + "\",\"observedAt\":\"" + observed.ToString("o", CultureInfo.InvariantCulture) + "\",\"network\":\"mainnet\",\"issuer\":\"" + BetaAccessStore.Issuer + "\",\"currency\":\"" + BetaAccessStore.Currency + "\"}");
            return file;
        }

        private static string Challenge(BetaAccessStore beta, DateTime now)
        {
            string url = beta.CreateActivationUrl(now);
            return url.Substring(url.IndexOf("checkpoint-pair=", StringComparison.Ordinal) + 16);
        }

        private static BetaAccessStore Activated(string folder, Ledger ledger, DateTime now)
        {
            var beta = new BetaAccessStore(folder, ledger.Answer);
            Assert.True(beta.ImportAsync(AccessFile(folder, Challenge(beta, now), now), now).Result.Allowed);
            return beta;
        }

        [Fact]
        public async Task TrialLastsSeventyTwoHoursThenNeedsTenXrbc()
        {
            using (var folder = new TestFolder())
            {
                var ledger = new Ledger();
                BetaAccessStore beta = Activated(folder.Path, ledger, Start);
                BetaAccessStatus trial = beta.GetStatus(Start.AddMinutes(10));
                Assert.True(trial.Allowed);
                Assert.Equal(Account, trial.Account);
                Assert.InRange(trial.TrialEndsUtc, Start.AddHours(72), Start.AddHours(72).AddSeconds(5));
                ledger.Index = 101; ledger.Hash = new string('b', 64);
                BetaAccessStatus ended = await beta.RefreshAsync(Start.AddHours(72).AddSeconds(5));
                Assert.False(ended.Allowed);
                Assert.StartsWith("Trial ended", ended.Message);
                ledger.Index = 102; ledger.Hash = new string('c', 64); ledger.Balance = "10.0";
                Assert.True((await beta.RefreshAsync(Start.AddHours(73))).Allowed);
            }
        }

        [Fact]
        public async Task AccessFileMustBeFreshMatchTheChallengeAndShowATrustline()
        {
            using (var folder = new TestFolder())
            {
                var ledger = new Ledger();
                var beta = new BetaAccessStore(folder.Path, ledger.Answer);
                string challenge = Challenge(beta, Start);
                Assert.Contains("stale", (await Assert.ThrowsAsync<InvalidDataException>(() => beta.ImportAsync(AccessFile(folder.Path, challenge, Start.AddMinutes(-6)), Start))).Message);
                Assert.Contains("does not match", (await Assert.ThrowsAsync<InvalidDataException>(() => beta.ImportAsync(AccessFile(folder.Path, new string('f', 64), Start), Start))).Message);
                Assert.Contains("does not match", (await Assert.ThrowsAsync<InvalidDataException>(() => beta.ImportAsync(AccessFile(folder.Path, challenge, Start.AddMinutes(11)), Start.AddMinutes(11)))).Message);
                challenge = Challenge(beta, Start.AddMinutes(12));
                ledger.Balance = null;
                Assert.Contains("no XRBC trustline", (await Assert.ThrowsAsync<InvalidDataException>(() => beta.ImportAsync(AccessFile(folder.Path, challenge, Start.AddMinutes(12)), Start.AddMinutes(12)))).Message);
                Assert.False(beta.GetStatus(Start.AddMinutes(13)).Allowed);
            }
        }

        [Fact]
        public async Task StaleCheckBackwardClockAndConflictingLedgerPauseAccess()
        {
            using (var folder = new TestFolder())
            {
                var ledger = new Ledger();
                BetaAccessStore beta = Activated(folder.Path, ledger, Start);
                Assert.True(beta.GetStatus(Start.AddMinutes(14)).Allowed);
                Assert.StartsWith("Beta auto-save paused: reconnect", beta.GetStatus(Start.AddMinutes(15).AddSeconds(5)).Message);
                Assert.StartsWith("Beta access paused: The system clock moved backwards", beta.GetStatus(Start.AddMinutes(10)).Message);
                ledger.Hash = new string('d', 64);
                BetaAccessStatus conflict = await beta.RefreshAsync(Start.AddMinutes(16));
                Assert.StartsWith("Wallet check unavailable.", conflict.Message);
                Assert.False(conflict.Allowed);
                ledger.Index = 99;
                Assert.StartsWith("Wallet check unavailable.", (await beta.RefreshAsync(Start.AddMinutes(17))).Message);
            }
        }

        [Fact]
        public void AtLeastTenReadsLedgerDecimals()
        {
            foreach (string yes in new[] { "10", "10.5", "1e1", "0.1e2", "100e-1", "+12" }) Assert.True(BetaAccessStore.AtLeastTen(yes), yes);
            foreach (string no in new[] { "9.99", "99e-1", "-20", "0", "0.000" }) Assert.False(BetaAccessStore.AtLeastTen(no), no);
            foreach (string bad in new[] { "", "ten", "1e1001", "1.", null }) Assert.Throws<InvalidDataException>(() => BetaAccessStore.AtLeastTen(bad));
        }

        [Fact]
        public void AutoSaveWritesADraftOnlyWhileAccessIsAllowed()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Draft");
                using (var denied = new CheckpointWindow(store, new BetaAccessStore(Path.Combine(folder.Path, "denied"))))
                {
                    denied.notes.Text = "# Unsaved";
                    denied.AutoSave();
                }
                string directory = store.RecoveryDirectory("Draft");
                Assert.Empty(Directory.GetFiles(directory, ".recovery-*"));
                using (var allowed = new CheckpointWindow(store, Activated(folder.Path, new Ledger(), DateTime.UtcNow)))
                {
                    allowed.AutoSave();
                    Assert.Empty(Directory.GetFiles(directory, ".recovery-*"));
                    allowed.notes.Text = "# Unsaved";
                    allowed.AutoSave();
                    allowed.notes.Text = "# Unsaved, longer";
                    allowed.AutoSave();
                    string draft = Assert.Single(Directory.GetFiles(directory, ".recovery-*"));
                    Assert.EndsWith("-00000002.json", draft);
                    Assert.Contains("# Unsaved, longer", File.ReadAllText(draft));
                }
            }
        }

        [Fact]
        public void RecoveredDraftIsOfferedAndRestoredOnLoad()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Recover");
                Snapshot first = store.Save("Recover", "", "# First");
                using (var writer = new CheckpointWindow(store, Activated(folder.Path, new Ledger(), DateTime.UtcNow)))
                {
                    writer.notes.Text = "# Draft on first";
                    writer.AutoSave();
                }
                store.Save("Recover", first.Revision, "# Second");
                using (var window = new CheckpointWindow(store, new BetaAccessStore(Path.Combine(folder.Path, "denied"))))
                {
                    window.Show();
                    Assert.True(window.draftBar.Visible);
                    window.restoreDraft.PerformClick();
                    Assert.Equal("# Draft on first", window.notes.Text);
                    window.save.PerformClick();
                    Assert.Equal(new CheckpointConflictException().Message, window.status.Text);
                    Assert.Equal("# Second", store.Load("Recover").Markdown);
                    window.reload.PerformClick();
                    Assert.True(window.draftBar.Visible);
                    window.discardDraft.PerformClick();
                    Assert.False(window.draftBar.Visible);
                    Assert.Empty(Directory.GetFiles(store.RecoveryDirectory("Recover"), ".recovery-*"));
                }
            }
        }
    }
}
