/*
 * Lists the top-level windows of a fixed set of browser and AI chat processes, and reads one
 * chosen window's text through UI Automation in a separate worker process. ListWindows records
 * each window's process id, process start second and handle. CaptureAsync passes those values and
 * a fresh random token as arguments to CheckpointAiCapture.exe, limits the worker's run time and
 * output, and parses the JSON the worker prints. Worker and Serialize produce an answer in that
 * same JSON shape: Worker first checks that the handle still belongs to the same process instance,
 * then reads the text. An answer is accepted only if it carries back the same token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace CheckpointDesktop
{
    /// <summary>
    /// One top-level window that can be read: its owning process, that process's start time in
    /// whole seconds since 1970-01-01 UTC, its handle and its title.
    /// </summary>
    internal sealed class AiCaptureWindow
    {
        internal long ProcessId { get; set; }
        /// <summary>
        /// Paired with ProcessId so that a process id the system has given to a new program is not
        /// mistaken for the chosen one.
        /// </summary>
        internal int ProcessStart { get; set; }
        /// <summary>
        /// The native window handle, widened to long so it can be passed on the worker's command
        /// line.
        /// </summary>
        internal long Handle { get; set; }
        internal string Title { get; set; }
        internal string ProcessName { get; set; }
        public override string ToString() { return Title + " — " + ProcessName; }
    }

    /// <summary>
    /// The JSON keys are success, text, notice and token, and both sides of the worker exchange use
    /// this one contract.
    /// </summary>
    [DataContract]
    internal sealed class AiCaptureResult
    {
        [DataMember(Name = "success")] internal bool Success { get; set; }
        [DataMember(Name = "text")] internal string Text { get; set; }
        [DataMember(Name = "notice")] internal string Notice { get; set; }
        [DataMember(Name = "token")] internal string Token { get; set; }
    }

    internal static class AiCapture
    {
        /// <summary>
        /// Process names of the browsers and AI chat apps whose windows may be read.
        /// </summary>
        private static readonly string[] Supported = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "ChatGPT", "Claude" };
        /// <summary>
        /// Passed to GetText, so the worker returns at most 2,097,152 characters of window text.
        /// </summary>
        private const int MaxTextChars = 2 * 1024 * 1024;
        /// <summary>
        /// The limit on characters read from the worker's output, 16,777,216, which leaves room
        /// above MaxTextChars for JSON escaping.
        /// </summary>
        private const int MaxOutputChars = 16 * 1024 * 1024;
        /// <summary>
        /// Covers the whole worker run, 20 seconds, from reading its output to its exit.
        /// </summary>
        private const int TimeLimitMs = 20000;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal static AiCaptureWindow[] ListWindows()
        {
            var list = new List<AiCaptureWindow>();
            // Children of the desktop root element are the top-level windows.
            foreach (AutomationElement element in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                try
                {
                    var info = element.Current;
                    // Windows without a visible title are skipped, so the list shows nothing it
                    // cannot label.
                    if (string.IsNullOrWhiteSpace(info.Name)) continue;
                    using (Process process = Process.GetProcessById(info.ProcessId))
                    {
                        // Process names are matched case-insensitively, so "Chrome" matches
                        // "chrome".
                        if (Array.FindIndex(Supported, name => string.Equals(name, process.ProcessName, StringComparison.OrdinalIgnoreCase)) < 0) continue;
                        list.Add(new AiCaptureWindow { ProcessId = info.ProcessId, ProcessStart = StartSeconds(process), Handle = info.NativeWindowHandle, Title = info.Name, ProcessName = process.ProcessName });
                    }
                }
                // A window that closes, or whose program ends, while the list is made is left out.
                catch (Exception) { }
            }
            return list.ToArray();
        }

        private static int StartSeconds(Process process)
        {
            // Floor truncates to whole seconds, so a start 1.9 s after the epoch gives 1. Worker
            // repeats this calculation, so both sides get the same value for the same process.
            return (int)Math.Floor((process.StartTime.ToUniversalTime() - Epoch).TotalSeconds);
        }

        internal static async Task<AiCaptureResult> CaptureAsync(AiCaptureWindow window)
        {
            var random = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            // 32 random bytes become 64 lowercase hex characters once BitConverter's dashes are
            // removed.
            string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
            try
            {
                string worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheckpointAiCapture.exe");
                // Four space-separated values in a fixed order: process id, start second, handle,
                // token. The invariant culture keeps the numbers free of group separators.
                string arguments = window.ProcessId.ToString(CultureInfo.InvariantCulture) + " " + window.ProcessStart.ToString(CultureInfo.InvariantCulture) + " " + window.Handle.ToString(CultureInfo.InvariantCulture) + " " + token;
                // Output is decoded as UTF-8 without a byte order mark, matching what Serialize
                // produces.
                var start = new ProcessStartInfo(worker, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false) };
                using (Process process = Process.Start(start))
                {
                    // Reading begins before the wait for exit, so a worker that fills the output
                    // pipe is not left blocked.
                    Task<string> output = ReadBounded(process.StandardOutput);
                    Task all = Task.WhenAll(output, Task.Run(() => process.WaitForExit()));
                    // Past the time limit, or on too much output, the worker is stopped and
                    // nothing it printed is used.
                    if (await Task.WhenAny(all, Task.Delay(TimeLimitMs)).ConfigureAwait(false) != all || all.Status != TaskStatus.RanToCompletion)
                    {
                        // The worker may exit between the check and the kill, so errors from Kill
                        // are ignored.
                        try { if (!process.HasExited) process.Kill(); } catch { }
                        return Failed(token, "The window took too long or returned too much text.");
                    }
                    // A nonzero exit code counts as failure whatever the worker printed.
                    if (process.ExitCode != 0) return Failed(token, "The window could not be read.");
                    AiCaptureResult result;
                    // Malformed JSON throws here and is reported by the catch below.
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(output.Result))) result = (AiCaptureResult)new DataContractJsonSerializer(typeof(AiCaptureResult)).ReadObject(stream);
                    // A missing or different token means the answer was not made for this request.
                    if (result == null || result.Token != token) return Failed(token, "The window reader returned an unexpected answer.");
                    if (!result.Success && string.IsNullOrEmpty(result.Notice)) result.Notice = "The window could not be read.";
                    return result;
                }
            }
            catch (Exception)
            {
                // Covers a missing worker, a start failure and a parse error; the token is kept in
                // the result.
                return Failed(token, "The window reader could not run.");
            }
        }

        private static AiCaptureResult Failed(string token, string notice)
        {
            return new AiCaptureResult { Success = false, Notice = notice, Token = token };
        }

        /// <summary>
        /// Reads 8192-character chunks to the end of the stream. Before each append it checks
        /// whether the running total would pass MaxOutputChars and throws if so, which faults the
        /// task and makes CaptureAsync stop the worker.
        /// </summary>
        private static async Task<string> ReadBounded(TextReader reader)
        {
            var builder = new StringBuilder();
            var buffer = new char[8192];
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                if (builder.Length + read > MaxOutputChars) throw new IOException("The window reader returned too much output.");
                builder.Append(buffer, 0, read);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Token is set at the start, so every return echoes it. Success stays false unless
        /// non-blank text is read.
        /// </summary>
        internal static AiCaptureResult Worker(long pid, int start, long hwnd, string token)
        {
            var result = new AiCaptureResult { Token = token };
            try
            {
                AutomationElement window = AutomationElement.FromHandle(new IntPtr(hwnd));
                // The handle must still belong to the process id taken when the list was made.
                if (window == null || window.Current.ProcessId != pid)
                {
                    result.Notice = "The chosen window is closed or now belongs to another program. Refresh the list and choose it again.";
                    return result;
                }
                // A reused process id has another start time, so a new program is not read in
                // place of the chosen one.
                using (Process process = Process.GetProcessById((int)pid))
                {
                    if (StartSeconds(process) != start)
                    {
                        result.Notice = "The chosen window's program has restarted. Refresh the list and choose it again.";
                        return result;
                    }
                }
                // The first Document descendant usually holds the page text; when there is none,
                // the whole window is tried.
                AutomationElement document = window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document)) ?? window;
                object pattern;
                if (!document.TryGetCurrentPattern(TextPattern.Pattern, out pattern))
                {
                    result.Notice = "This window does not offer its text.";
                    return result;
                }
                // DocumentRange covers the entire text, cut off at MaxTextChars.
                result.Text = ((TextPattern)pattern).DocumentRange.GetText(MaxTextChars);
                // Whitespace-only text counts as no text.
                result.Success = !string.IsNullOrWhiteSpace(result.Text);
                if (!result.Success) result.Notice = "This window returned no text.";
            }
            catch (Exception)
            {
                result.Success = false;
                // Any partial text read before the exception is cleared, so a failed result
                // carries no text.
                result.Text = null;
                result.Notice = "The chosen window or its program has closed. Refresh the list and choose it again.";
            }
            return result;
        }

        internal static string Serialize(AiCaptureResult result)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(AiCaptureResult)).WriteObject(stream, result);
                // Bytes are decoded without a byte order mark, so the JSON starts at its first
                // brace.
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }
    }
}
