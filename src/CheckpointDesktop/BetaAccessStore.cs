/*
 * Keeps a small JSON record on disk that controls a beta feature, combining a one-time pairing
 * challenge, a 72-hour local trial, and a ledger check that a wallet has a trustline to a fixed
 * issuer and holds at least 10 units. CreateActivationUrl stores a random challenge. ImportAsync
 * accepts a receipt file that echoes that challenge, queries the ledger through the request
 * function, and records the first activation. RefreshAsync re-queries the stored account, and
 * GetStatus derives the allowed or denied status from the record. Each read-modify-write of the
 * record runs inside Locked, and the async methods also hold a per-instance semaphore across the
 * network wait. A monotonic clock stored in the record rejects backward clock jumps of more than 2
 * seconds, and writes go through a temporary file that then replaces the record.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CheckpointDesktop
{
    public sealed class BetaAccessStore
    {
        /// <summary>
        /// A receipt's issuer must equal this exactly. It is also sent as the peer filter in the
        /// ledger query, and every returned line must carry it.
        /// </summary>
        public const string Issuer = "rEjwniYhYR5QDZzK1a1x2359j8j8N43Ypw";
        /// <summary>
        /// A receipt must match this exactly (ordinal), while ledger trustlines are matched against
        /// it ignoring case.
        /// </summary>
        public const string Currency = "5852626974636F696E6361736800000000000000";
        public const string ReceiptSchema = "xrbc-checkpoint-beta-access-v1";
        const string StateSchema = "xrbc-checkpoint-beta-state-v1";
        const string Endpoint = "https://ledger-relay.example";
        /// <summary>
        /// No BOM, and it throws on invalid bytes. Malformed response text therefore fails with an
        /// ArgumentException-derived error, which IsExpected treats as recoverable.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        static readonly Regex AccountPattern = new Regex(@"\Ar[1-9A-HJ-NP-Za-km-z]{24,34}\z");
        /// <summary>
        /// Lowercase only, which is exactly the 64-character form CreateActivationUrl produces.
        /// </summary>
        static readonly Regex ChallengePattern = new Regex(@"\A[0-9a-f]{64}\z");
        static readonly Regex HashPattern = new Regex(@"\A[0-9a-fA-F]{64}\z");
        /// <summary>
        /// Groups: 1 is the sign, 2 the integer digits, 3 the fraction digits, and 4 the exponent.
        /// For example, "-12.50e3" gives "-", "12", "50", "3".
        /// </summary>
        static readonly Regex DecimalPattern = new Regex(@"\A([+-]?)([0-9]+)(?:\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?\z");
        /// <summary>
        /// Static, so every instance in the process shares one monitor. The byte-range lock in
        /// Locked covers other processes.
        /// </summary>
        static readonly object Writers = new object();
        readonly string directory;
        readonly string statePath;
        readonly Func<string, Task<string>> request;
        /// <summary>
        /// Per instance, held across the network wait in ImportAsync and RefreshAsync. GetStatus
        /// and CreateActivationUrl do not take it, so the record can change during that wait.
        /// </summary>
        readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);

        public BetaAccessStore(string settingsDirectory)
            : this(settingsDirectory, SendAsync)
        {
        }

        /// <summary>
        /// The request function receives the JSON-RPC body and returns the raw response text. The
        /// record lives in a BetaAccess subfolder of the settings folder.
        /// </summary>
        internal BetaAccessStore(string settingsDirectory, Func<string, Task<string>> request)
        {
            if (String.IsNullOrWhiteSpace(settingsDirectory)) throw new ArgumentException("A settings folder is required.");
            if (request == null) throw new ArgumentNullException("request");
            // Resolved once to an absolute path, so the ancestor checks in Locked walk real
            // parents.
            directory = Path.Combine(Path.GetFullPath(settingsDirectory), "BetaAccess");
            statePath = Path.Combine(directory, "access.json");
            this.request = request;
        }

        /// <summary>
        /// Each call replaces any pending challenge, so a URL from an earlier call stops matching
        /// at import.
        /// </summary>
        public string CreateActivationUrl(DateTime utcNow)
        {
            RequireUtc(utcNow);
            return Locked(delegate
            {
                State state = ReadState(utcNow);
                // CheckClock returns the later of the caller's time and the stored clock. This
                // keeps saved times from going backwards within the 2-second tolerance.
                DateTime now = CheckClock(state, utcNow);
                byte[] random = new byte[32];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                // 32 random bytes become 64 lowercase hex characters, matching ChallengePattern,
                // which ReadState and ImportAsync enforce.
                state.Challenge = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                // RequireChallenge rejects the challenge from this moment on, so a receipt has 10
                // minutes to arrive.
                state.ChallengeExpires = Iso(now.AddMinutes(10));
                state.LastClock = Iso(now);
                WriteState(state);
                return "https://checkpoint.example/checkpoint-desktop.html#checkpoint-pair=" + state.Challenge;
            });
        }

        /// <summary>
        /// Expected failures become a denied status with the error text. Unexpected exception types
        /// still propagate. If no record exists, nothing is written.
        /// </summary>
        public BetaAccessStatus GetStatus(DateTime utcNow)
        {
            RequireUtc(utcNow);
            try
            {
                return Locked(delegate
                {
                    State state = ReadState(utcNow);
                    DateTime now = CheckClock(state, utcNow);
                    // The clock is saved at most once a minute, which limits disk writes while
                    // still advancing the monotonic clock. The File.Exists test keeps a status
                    // query from creating the record.
                    if (File.Exists(statePath) && now.Subtract(ParseUtc(state.LastClock)).TotalMinutes >= 1)
                    {
                        state.LastClock = Iso(now);
                        WriteState(state);
                    }
                    return Status(state, now);
                });
            }
            catch (Exception error)
            {
                if (!IsExpected(error)) throw;
                return Denied("Beta access paused: " + error.Message);
            }
        }

        /// <summary>
        /// Unlike GetStatus, failures here propagate to the caller. Only the semaphore is released
        /// on every path.
        /// </summary>
        public async Task<BetaAccessStatus> ImportAsync(string file, DateTime utcNow)
        {
            RequireUtc(utcNow);
            await operation.WaitAsync().ConfigureAwait(false);
            // Measures the network wait, so the final step uses utcNow plus the elapsed time
            // rather than the caller's earlier timestamp.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Receipts larger than 16 KB are rejected before parsing.
                Receipt receipt = Deserialize<Receipt>(ReadFile(file, 16 * 1024));
                if (receipt.Schema != ReceiptSchema || receipt.Network != "mainnet" || receipt.Issuer != Issuer || receipt.Currency != Currency) throw new InvalidDataException("This is not a Checkpoint XRBC Mainnet beta access file.");
                if (!ChallengePattern.IsMatch(receipt.Challenge ?? "") || !AccountPattern.IsMatch(receipt.Account ?? "")) throw new InvalidDataException("The beta access file has an invalid challenge or public account.");
                DateTime observedAt = ParseUtc(receipt.ObservedAt);
                // The receipt may be at most 30 seconds ahead and at most 5 minutes old. For
                // example, with utcNow 12:00:00, an observedAt of 11:54:59 is 5.02 minutes old and
                // is rejected.
                if (observedAt > utcNow.AddSeconds(30) || utcNow.Subtract(observedAt).TotalMinutes > 5) throw new InvalidDataException("This access file is stale. Verify the wallet again in the browser.");
                // A cheap pre-check, so a wrong or expired challenge fails without a ledger
                // request. The returned 0 is ignored.
                Locked<int>(delegate
                {
                    State state = ReadState(utcNow);
                    DateTime now = CheckClock(state, utcNow);
                    RequireChallenge(state, receipt.Challenge, now);
                    return 0;
                });
                // Runs outside Locked, so neither the monitor nor the lock file is held during
                // network I/O.
                Observation verified = await ObserveAsync(receipt.Account).ConfigureAwait(false);
                if (!verified.HasTrustline) throw new InvalidDataException("The verified wallet has no XRBC trustline. Add it in Xaman, then verify again.");
                DateTime completed = utcNow.Add(stopwatch.Elapsed);
                return Locked(delegate
                {
                    State state = ReadState(completed);
                    DateTime now = CheckClock(state, completed);
                    // Checked again because CreateActivationUrl may have replaced the challenge,
                    // or it may have expired, during the ledger wait.
                    RequireChallenge(state, receipt.Challenge, now);
                    // Set only once, so importing again never restarts the 72-hour trial.
                    if (String.IsNullOrEmpty(state.FirstActivated)) state.FirstActivated = Iso(now);
                    Apply(state, verified, receipt.Account, now);
                    // Clearing the challenge makes each receipt usable only once.
                    state.Challenge = null;
                    state.ChallengeExpires = null;
                    WriteState(state);
                    return Status(state, now);
                });
            }
            finally
            {
                operation.Release();
            }
        }

        public async Task<BetaAccessStatus> RefreshAsync(DateTime utcNow)
        {
            RequireUtc(utcNow);
            await operation.WaitAsync().ConfigureAwait(false);
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    string account = Locked(delegate
                    {
                        State state = ReadState(utcNow);
                        CheckClock(state, utcNow);
                        return state.Account;
                    });
                    // With no activated account there is nothing to query, so the stored status is
                    // returned without a network call.
                    if (String.IsNullOrEmpty(account)) return GetStatus(utcNow);
                    Observation verified = await ObserveAsync(account).ConfigureAwait(false);
                    DateTime completed = utcNow.Add(stopwatch.Elapsed);
                    return Locked(delegate
                    {
                        State state = ReadState(completed);
                        DateTime now = CheckClock(state, completed);
                        // If an import switched the account during the wait, this observation is
                        // discarded instead of being applied to the wrong wallet.
                        if (state.Account != account) return Status(state, now);
                        Apply(state, verified, account, now);
                        WriteState(state);
                        return Status(state, now);
                    });
                }
                catch (Exception error)
                {
                    if (!IsExpected(error)) throw;
                    // Falls back to the stored status at the advanced time. GetStatus itself turns
                    // record errors into a denied status, so this branch returns a status for any
                    // expected failure.
                    BetaAccessStatus status = GetStatus(utcNow.Add(stopwatch.Elapsed));
                    status.Message = "Wallet check unavailable. " + status.Message;
                    return status;
                }
            }
            finally
            {
                operation.Release();
            }
        }

        /// <summary>
        /// The ledger index may never go backwards. At the same index, the hash must match, and for
        /// the same account the trustline and balance must match too. Any other disagreement throws
        /// before the state is touched.
        /// </summary>
        static void Apply(State state, Observation verified, string account, DateTime now)
        {
            if (verified.LedgerIndex < state.LedgerIndex) throw new InvalidDataException("The ledger response is older than the last verified balance.");
            bool sameLedger = verified.LedgerIndex == state.LedgerIndex;
            // Balances are compared in canonical form, so "10" and "1e1" count as equal.
            if (sameLedger && (!String.Equals(verified.LedgerHash, state.LedgerHash, StringComparison.OrdinalIgnoreCase) ||
                (state.Account == account && (verified.HasTrustline != state.HasTrustline || CanonicalBalance(verified.Balance) != CanonicalBalance(state.Balance))))) throw new InvalidDataException("The ledger response conflicts with the previous observation at the same ledger.");
            // LastObserved advances only on a newer ledger, so the 15-minute freshness window
            // needs a newer validated ledger. The first observation always advances it, because a
            // new record has index 0 and a valid response has an index above 0.
            if (!sameLedger) state.LastObserved = Iso(now);
            state.Account = account;
            state.HasTrustline = verified.HasTrustline;
            state.Balance = verified.Balance;
            state.LedgerIndex = verified.LedgerIndex;
            state.LedgerHash = verified.LedgerHash;
            state.LastClock = Iso(now);
        }

        /// <summary>
        /// Checks run in this order: never activated, stale wallet check, no trustline, inside the
        /// trial, then balance. For example, an activation at 09:00 UTC allows saving until 09:00
        /// three days later, provided the last observation is under 15 minutes old and a trustline
        /// exists.
        /// </summary>
        static BetaAccessStatus Status(State state, DateTime now)
        {
            if (String.IsNullOrEmpty(state.FirstActivated)) return Denied("Connect Xaman to activate the local 72-hour beta trial. Saved work stays available.");
            DateTime trialEnds = ParseUtc(state.FirstActivated).AddHours(72);
            // ReadState guarantees that LastObserved is valid whenever FirstActivated is set.
            DateTime freshUntil = ParseUtc(state.LastObserved).AddMinutes(15);
            BetaAccessStatus value = new BetaAccessStatus { Account = state.Account, TrialEndsUtc = trialEnds, FreshUntilUtc = freshUntil };
            if (now >= freshUntil) {
                value.Message = "Beta auto-save paused: reconnect to refresh the wallet check. Saved work stays available.";
            } else if (!state.HasTrustline) {
                value.Message = "Beta auto-save paused: this wallet no longer has an XRBC trustline. Saved work stays available.";
            } else if (now < trialEnds) {
                value.Allowed = true;
                value.Message = "Local beta trial active until " + trialEnds.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) + ".";
            } else if (AtLeastTen(state.Balance)) {
                value.Allowed = true;
                value.Message = "Beta auto-save active: this wallet holds at least 10 XRBC.";
            } else {
                value.Message = "Trial ended. Hold at least 10 XRBC and refresh to resume beta auto-save. Saved work stays available.";
            }
            return value;
        }

        static BetaAccessStatus Denied(string message)
        {
            return new BetaAccessStatus { Allowed = false, Message = message };
        }

        /// <summary>
        /// Asks for the account's trustlines to the issuer at the latest validated ledger, and
        /// reduces the answer to one Observation.
        /// </summary>
        async Task<Observation> ObserveAsync(string account)
        {
            // The account is concatenated directly into the body. Every caller passes a value that
            // already matched AccountPattern, either from the receipt or from ReadState.
            string request = "{\"method\":\"account_lines\",\"params\":[{\"account\":\"" + account + "\",\"peer\":\"" + Issuer + "\",\"ledger_index\":\"validated\",\"limit\":400}]}";
            string response = await this.request(request).ConfigureAwait(false);
            // Repeats the 512 KB cap that SendAsync applies, so an injected request function is
            // bounded too.
            if (response == null || Utf8.GetByteCount(response) > 512 * 1024) throw new InvalidDataException("The ledger response exceeded its limit.");
            RpcEnvelope envelope = Deserialize<RpcEnvelope>(Utf8.GetBytes(response));
            RpcResult result = envelope.Result;
            // The response must be a validated, non-error result for the same account, with a
            // positive ledger index, a 64-hex hash, and a lines list.
            if (envelope.Error != null || result == null || !String.IsNullOrEmpty(result.Error) || result.Status == "error" || !result.Validated || result.Account != account || result.LedgerIndex <= 0 || !HashPattern.IsMatch(result.LedgerHash ?? "") || result.Lines == null) throw new InvalidDataException("The ledger response did not verify this account at a validated ledger.");
            // A marker means more pages exist. The response is rejected rather than paged, so a
            // missing line can't look like no trustline.
            if (result.Marker != null || result.Lines.Count > 400) throw new InvalidDataException("The trustline response is incomplete. Try the wallet check again.");
            // If no matching line is found, the result has no trustline and a balance of "0".
            Observation observation = new Observation { Balance = "0", LedgerIndex = result.LedgerIndex, LedgerHash = result.LedgerHash };
            foreach (Trustline line in result.Lines)
            {
                if (line == null || line.Account != Issuer) throw new InvalidDataException("The ledger returned an unexpected trustline issuer.");
                if (String.Equals(line.Currency, Currency, StringComparison.OrdinalIgnoreCase))
                {
                    if (observation.HasTrustline) throw new InvalidDataException("The ledger returned duplicate XRBC trustlines.");
                    // Called only to validate the balance format. It throws on malformed text, and
                    // its result is not needed here.
                    AtLeastTen(line.Balance);
                    observation.HasTrustline = true;
                    observation.Balance = line.Balance;
                }
            }
            return observation;
        }
        /// <summary>
        /// Decides whether a decimal string is at least 10 by finding how many digits sit before
        /// the decimal point. Zero and negative values give false, and malformed text throws.
        /// </summary>
        internal static bool AtLeastTen(string value)
        {
            if (value == null || value.Length > 128) throw new InvalidDataException("Invalid XRBC balance.");
            Match match = DecimalPattern.Match(value);
            int exponent;
            // The exponent must fit an int and stay within ±1000. The cast to long keeps Math.Abs
            // from overflowing.
            if (!match.Success || !Int32.TryParse(match.Groups[4].Success ? match.Groups[4].Value : "0", NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent) || Math.Abs((long)exponent) > 1000) throw new InvalidDataException("Invalid XRBC balance.");
            string digits = (match.Groups[2].Value + match.Groups[3].Value).TrimStart('0');
            if (digits.Length == 0 || match.Groups[1].Value == "-") return false;
            // Examples: "10" gives 2+0-0=2, which is true. "9.99" gives "999", so 3+0-2=1, which
            // is false. "0.5e2" (50) gives "5", so 1+2-1=2, which is true.
            long decade = digits.Length + (long)exponent - match.Groups[3].Value.Length;
            return decade >= 2;
        }

        /// <summary>
        /// Normalises a balance to digits "e" exponent, with no leading or trailing zeros. For
        /// example, "12.50" becomes "1250" with exponent -2, and stripping the trailing zero gives
        /// "125e-1". Any zero becomes "0" regardless of sign.
        /// </summary>
        static string CanonicalBalance(string value)
        {
            // Validation first guarantees that the match and Int32.Parse below succeed.
            AtLeastTen(value);
            Match match = DecimalPattern.Match(value);
            string digits = (match.Groups[2].Value + match.Groups[3].Value).TrimStart('0');
            if (digits.Length == 0) return "0";
            int exponent = Int32.Parse(match.Groups[4].Success ? match.Groups[4].Value : "0", CultureInfo.InvariantCulture) - match.Groups[3].Value.Length;
            while (digits.EndsWith("0", StringComparison.Ordinal))
            {
                digits = digits.Substring(0, digits.Length - 1);
                exponent++;
            }
            return (match.Groups[1].Value == "-" ? "-" : "") + digits + "e" + exponent.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The default request function. It POSTs the JSON body to the fixed endpoint and returns
        /// the response text, capped at 512 KB.
        /// </summary>
        static async Task<string> SendAsync(string payload)
        {
            // The |= adds TLS 1.2 to the process-wide protocols without removing any already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(Endpoint);
            web.Method = "POST";
            web.ContentType = "application/json";
            web.Accept = "application/json";
            web.AllowAutoRedirect = false;
            web.Timeout = 12000;
            web.ReadWriteTimeout = 12000;
            web.Credentials = null;
            web.CookieContainer = null;
            byte[] body = Utf8.GetBytes(payload);
            web.ContentLength = body.Length;
            // Aborts the request after 15 seconds, whichever stage is pending. The abort surfaces
            // as a WebException, which IsExpected treats as recoverable.
            using (Timer timer = new Timer(delegate { web.Abort(); }, null, 15000, Timeout.Infinite))
            {
                using (Stream stream = await web.GetRequestStreamAsync().ConfigureAwait(false)) await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                using (HttpWebResponse response = (HttpWebResponse)await web.GetResponseAsync().ConfigureAwait(false))
                {
                    // Only a 200 response whose content type mentions json is read.
                    if (response.StatusCode != HttpStatusCode.OK || !(response.ContentType ?? "").ToLowerInvariant().Contains("json")) throw new InvalidDataException("The wallet service did not return a JSON ledger response.");
                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream output = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192];
                        int count;
                        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            // The size is checked before each append, so the buffer never grows
                            // past 512 KB.
                            if (output.Length + count > 512 * 1024) throw new InvalidDataException("The ledger response exceeded its limit.");
                            output.Write(buffer, 0, count);
                        }
                        // Strict decoding throws on invalid UTF-8 instead of substituting
                        // characters.
                        return Utf8.GetString(output.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// These types mark recoverable failures that callers turn into a status message. Anything
        /// else propagates. EndOfStreamException counts as an IOException.
        /// </summary>
        static bool IsExpected(Exception error)
        {
            return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is SerializationException || error is ArgumentException || error is WebException || error is InvalidOperationException;
        }
        /// <summary>
        /// The round-trip "o" format ends in "Z" for UTC values, which ParseUtc requires on read.
        /// </summary>
        static string Iso(DateTime value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }
        static void RequireUtc(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc) throw new ArgumentException("Use a UTC timestamp for beta access.");
        }
        static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            // Null, empty, or text without a trailing Z throws, and so does text that parses to a
            // non-UTC kind.
            if (String.IsNullOrEmpty(value) || !value.EndsWith("Z", StringComparison.Ordinal) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) || parsed.Kind != DateTimeKind.Utc) throw new InvalidDataException("The local access record contains an invalid UTC timestamp.");
            return parsed;
        }
        /// <summary>
        /// Allows up to 2 seconds of backward drift. For example, with a stored clock of 12:00:05,
        /// a reading of 12:00:04 returns 12:00:05, while 12:00:02 throws.
        /// </summary>
        static DateTime CheckClock(State state, DateTime now)
        {
            DateTime last = ParseUtc(state.LastClock);
            if (now < last.AddSeconds(-2)) throw new InvalidDataException("The system clock moved backwards. Correct the clock and refresh access.");
            return now < last ? last : now;
        }
        static void RequireChallenge(State state, string challenge, DateTime now)
        {
            // Uses ordinal equality, so a record with no pending challenge never matches a
            // receipt.
            if (state.Challenge != challenge || String.IsNullOrEmpty(state.ChallengeExpires) || now >= ParseUtc(state.ChallengeExpires)) throw new InvalidDataException("The access file does not match a current Desktop activation. Start activation again in Desktop.");
        }
        /// <summary>
        /// A missing file yields a fresh, unsaved state whose clock is the caller's time. An
        /// existing record must satisfy its invariants or reading throws.
        /// </summary>
        State ReadState(DateTime now)
        {
            if (!File.Exists(statePath)) return new State { LastClock = Iso(now) };
            State state = Deserialize<State>(ReadFile(statePath, 16 * 1024));
            if (state.Schema != StateSchema) throw new InvalidDataException("The local beta access record is invalid.");
            DateTime lastClock = ParseUtc(state.LastClock);
            // A pending challenge must have the generated hex form and an expiry.
            if (!String.IsNullOrEmpty(state.Challenge) && (!ChallengePattern.IsMatch(state.Challenge) || String.IsNullOrEmpty(state.ChallengeExpires))) throw new InvalidDataException("The local beta pairing record is invalid.");
            if (!String.IsNullOrEmpty(state.ChallengeExpires)) ParseUtc(state.ChallengeExpires);
            if (!String.IsNullOrEmpty(state.FirstActivated))
            {
                DateTime firstActivated = ParseUtc(state.FirstActivated);
                DateTime lastObserved = ParseUtc(state.LastObserved);
                // An activated record needs a valid account, a LastObserved between FirstActivated
                // and LastClock, a positive ledger index, a hex hash, and a well-formed balance.
                if (!AccountPattern.IsMatch(state.Account ?? "") || lastObserved < firstActivated || lastObserved > lastClock || firstActivated > lastClock || state.LedgerIndex <= 0 || !HashPattern.IsMatch(state.LedgerHash ?? "")) throw new InvalidDataException("The local beta access history is invalid.");
                AtLeastTen(state.Balance);
            }
            else if (state.Account != null || state.LastObserved != null || state.HasTrustline)
            {
                throw new InvalidDataException("The local beta access history is incomplete.");
            }
            return state;
        }
        /// <summary>
        /// Serialises the action within the process through the monitor, and across processes
        /// through a one-byte lock on access.lock. The file lock is released when the stream is
        /// disposed.
        /// </summary>
        T Locked<T>(Func<T> action)
        {
            lock (Writers)
            {
                // Existing ancestors are checked before CreateDirectory, so no folder is created
                // through a link. The full chain is checked again once it exists.
                CheckExistingDirectories(directory);
                Directory.CreateDirectory(directory);
                CheckDirectories(directory);
                string lockPath = Path.Combine(directory, "access.lock");
                if (File.Exists(lockPath)) Plain(lockPath, false);
                using (FileStream lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Up to nine lock attempts with 25 ms pauses, about 200 ms in total, before
                    // reporting the record as busy.
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            lockFile.Lock(0, 1);
                            break;
                        }
                        catch (IOException)
                        {
                            if (attempt == 8) throw new IOException("The beta access record is busy. Try again.");
                            Thread.Sleep(25);
                        }
                    }
                    return action();
                }
            }
        }
        /// <summary>
        /// Walks from the folder up to the root, and requires every level to exist as a real
        /// directory.
        /// </summary>
        static void CheckDirectories(string path)
        {
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent) Plain(current.FullName, true);
        }
        static void CheckExistingDirectories(string path)
        {
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
            {
                if (current.Exists) Plain(current.FullName, true);
            }
        }
        /// <summary>
        /// Rejects reparse points such as symbolic links or junctions, and rejects a file where a
        /// folder is expected or the reverse. A missing path throws from GetAttributes.
        /// </summary>
        static void Plain(string path, bool directory)
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) != directory) throw new IOException("Beta access cannot use linked or unexpected files or folders.");
        }
        /// <summary>
        /// Reads the whole file into memory after a size check. A short read throws instead of
        /// returning truncated data.
        /// </summary>
        static byte[] ReadFile(string path, int limit)
        {
            Plain(path, false);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > limit) throw new InvalidDataException("The beta access file exceeds its size limit.");
                byte[] data = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < data.Length)
                {
                    int count = stream.Read(data, offset, data.Length - offset);
                    if (count == 0) throw new EndOfStreamException("The beta access file changed while reading.");
                    offset += count;
                }
                return data;
            }
        }
        /// <summary>
        /// A JSON null deserialises to null and is rejected here. Missing required members throw
        /// SerializationException.
        /// </summary>
        static T Deserialize<T>(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                T value = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                if (value == null) throw new InvalidDataException("The beta access record is empty.");
                return value;
            }
        }
        /// <summary>
        /// Writes to a uniquely named temporary file in the same folder, flushes it to disk, then
        /// replaces or moves it over the record. A failed write leaves the old record intact.
        /// </summary>
        void WriteState(State state)
        {
            if (File.Exists(statePath)) Plain(statePath, false);
            string temporary = Path.Combine(directory, ".access-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new DataContractJsonSerializer(typeof(State)).WriteObject(stream, state);
                    stream.Flush(true);
                }
                if (File.Exists(statePath)) File.Replace(temporary, statePath, null);
                else File.Move(temporary, statePath);
            }
            finally
            {
                // Removes the temporary file only if the replace or move did not consume it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        /// <summary>
        /// The persisted record. The Schema initializer applies to records created here. When a
        /// record is read, IsRequired makes a record with no schema fail.
        /// </summary>
        [DataContract]
        sealed class State
        {
            [DataMember(Name = "schema", IsRequired = true)] public string Schema = StateSchema;
            [DataMember(Name = "firstActivatedUtc")] public string FirstActivated;
            [DataMember(Name = "lastObservedUtc")] public string LastObserved;
            [DataMember(Name = "lastClockUtc", IsRequired = true)] public string LastClock;
            [DataMember(Name = "account")] public string Account;
            [DataMember(Name = "hasTrustline")] public bool HasTrustline;
            [DataMember(Name = "balance")] public string Balance;
            [DataMember(Name = "ledgerIndex")] public long LedgerIndex;
            [DataMember(Name = "ledgerHash")] public string LedgerHash;
            [DataMember(Name = "challenge")] public string Challenge;
            [DataMember(Name = "challengeExpiresUtc")] public string ChallengeExpires;
        }
        /// <summary>
        /// Every member is required, so a receipt missing any of them throws during
        /// deserialisation.
        /// </summary>
        [DataContract]
        sealed class Receipt
        {
            [DataMember(Name = "schema", IsRequired = true)] public string Schema;
            [DataMember(Name = "challenge", IsRequired = true)] public string Challenge;
            [DataMember(Name = "account", IsRequired = true)] public string Account;
            [DataMember(Name = "observedAt", IsRequired = true)] public string ObservedAt;
            [DataMember(Name = "network", IsRequired = true)] public string Network;
            [DataMember(Name = "issuer", IsRequired = true)] public string Issuer;
            [DataMember(Name = "currency", IsRequired = true)] public string Currency;
        }
        [DataContract]
        sealed class RpcEnvelope
        {
            [DataMember(Name = "result")] public RpcResult Result;
            /// <summary>
            /// Typed as object, so an error of any JSON shape counts as present.
            /// </summary>
            [DataMember(Name = "error")] public object Error;
        }
        [DataContract]
        sealed class RpcResult
        {
            [DataMember(Name = "status")] public string Status;
            [DataMember(Name = "error")] public string Error;
            [DataMember(Name = "account")] public string Account;
            [DataMember(Name = "validated")] public bool Validated;
            [DataMember(Name = "ledger_index")] public long LedgerIndex;
            [DataMember(Name = "ledger_hash")] public string LedgerHash;
            [DataMember(Name = "lines")] public System.Collections.Generic.List<Trustline> Lines;
            /// <summary>
            /// Any non-null marker means the response is paged.
            /// </summary>
            [DataMember(Name = "marker")] public object Marker;
        }
        [DataContract]
        sealed class Trustline
        {
            [DataMember(Name = "account")] public string Account;
            [DataMember(Name = "currency")] public string Currency;
            [DataMember(Name = "balance")] public string Balance;
        }
        /// <summary>
        /// One ledger answer reduced to what Apply and Status need. It is never serialised.
        /// </summary>
        sealed class Observation
        {
            internal bool HasTrustline;
            internal string Balance;
            internal long LedgerIndex;
            internal string LedgerHash;
        }
    }
}
