/*
 * Loads the app's embedded window icon, and repairs the desktop shortcut by running the installed
 * setup helper. The repair first checks that it runs on Windows from the per-user install folder,
 * that no folder on that path is a link, and that the uninstall registry entry names the same
 * folder. It then checks both executables against SHA-256 hashes in the install record. Only after
 * that does it start the helper with its output captured, size-bounded and time-limited, and it
 * accepts the result only if the helper prints the expected shortcut path and that file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Drawing;
using System.Text;
using Microsoft.Win32;

namespace CheckpointDesktop {
    internal static class DesktopIntegration {
        /// <summary>
        /// Returns null when the resource is absent. The clone lets the returned icon outlive the
        /// disposed stream and source icon.
        /// </summary>
        internal static Icon LoadIcon() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Checkpoint.Icon")) {
                if (stream == null) return null;
                using (var icon = new Icon(stream, 32, 32)) return (Icon)icon.Clone();
            }
        }

        /// <summary>
        /// Returns the full path of the confirmed shortcut. Every expected failure is raised as an
        /// IOException whose message is meant for the user.
        /// </summary>
        internal static string RepairDesktopShortcut() {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new IOException("Desktop shortcuts can be repaired on Windows.");
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CheckpointDesktop");
            var executable = Path.Combine(root, "CheckpointDesktop.exe");
            var current = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // Refuses to run from any other copy of the executable; the comparison ignores case,
            // as Windows paths do.
            if (!string.Equals(current, executable, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Open the installed Personal AI Savepoint app to repair its shortcut, or run the installer again.");
            RejectLinks(root);
            using (var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELDETIA.CheckpointDesktop")) {
                // InstallLocation must equal root apart from case, so a value with a trailing
                // separator is rejected.
                if (uninstall == null || !string.Equals(uninstall.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("This installation is not registered. Run the Personal AI Savepoint installer to restore its shortcuts.");
            }
            var setup = Path.Combine(root, "CheckpointSetup.exe");
            // The running executable is verified as well as the helper that is about to start.
            VerifyRecordedFile(root, "CheckpointDesktop.exe");
            VerifyRecordedFile(root, "CheckpointSetup.exe");
            // Decoding as UTF-8 without a BOM keeps a stray BOM character out of the path compared
            // below.
            var start = new ProcessStartInfo(setup, "--repair-shortcut") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
            };
            using (var process = new Process { StartInfo = start }) {
                if (!process.Start()) throw new IOException("The shortcut repair helper could not start.");
                // Both pipes are drained at the same time, so the helper cannot stall on a full
                // output buffer.
                var output = ReadBounded(process.StandardOutput);
                var error = ReadBounded(process.StandardError);
                // Running the exit wait as a task lets one 10-second limit cover reading and
                // exiting together.
                var wait = Task.Run(() => { process.WaitForExit(); });
                var all = Task.WhenAll(output, error, wait);
                try {
                    if (!all.Wait(10000)) {
                        try { if (!process.HasExited) process.Kill(); } catch { }
                        try { process.WaitForExit(1000); } catch { }
                        // Observes any later fault so it is not left as an unobserved task
                        // exception.
                        all.ContinueWith(task => { var ignored = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        throw new IOException("Shortcut repair took too long. Try again when the desktop folder is available.");
                    }
                } catch (AggregateException) {
                    throw new IOException("Shortcut repair could not finish. Run the installer if this continues.");
                }
                if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(error.Result) ? "Shortcut repair could not finish." : error.Result.Trim());
                var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Personal AI Savepoint.lnk");
                // Trim removes the helper's trailing newline before its stdout is compared with
                // the expected path.
                if (!string.Equals(output.Result.Trim(), expected, StringComparison.OrdinalIgnoreCase) || !File.Exists(expected)) throw new IOException("Windows did not confirm the desktop shortcut. Run the installer to repair it.");
                return expected;
            }
        }

        /// <summary>
        /// Reads in 256-character chunks and fails when the total would pass 4096: with 3900 stored
        /// and 256 read, 4156 throws.
        /// </summary>
        private static async Task<string> ReadBounded(TextReader reader) {
            var builder = new StringBuilder();
            var buffer = new char[256];
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
                if (builder.Length + read > 4096) throw new IOException("Unexpected shortcut repair output.");
                builder.Append(buffer, 0, read);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Walks from path up through each Parent to the drive root. A missing folder makes
        /// GetAttributes throw.
        /// </summary>
        private static void RejectLinks(string path) {
            for (var directory = new DirectoryInfo(path); directory != null; directory = directory.Parent) {
                if ((File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Shortcut repair cannot use a linked installation folder.");
            }
        }

        /// <summary>
        /// The record is capped at 128 KiB and decoded as strict UTF-8, so invalid bytes throw. Its
        /// first line is a fixed header, and entries are hash, tab, relative path.
        /// </summary>
        private static void VerifyRecordedFile(string root, string relative) {
            var manifest = Path.Combine(root, ".checkpoint-install-v1");
            var absolute = Path.Combine(root, relative);
            if (!File.Exists(manifest) || !File.Exists(absolute) || new FileInfo(manifest).Length > 128 * 1024 ||
                (File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(absolute) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The installed repair files are missing or changed. Reinstall Personal AI Savepoint.");
            var lines = File.ReadAllLines(manifest, new UTF8Encoding(false, true));
            if (lines.Length == 0 || lines[0] != "Checkpoint Desktop installation 1") throw new IOException("The installation record is not recognized. Reinstall Personal AI Savepoint.");
            string expected = null;
            foreach (var line in lines) {
                var parts = line.Split('\t');
                if (parts.Length == 2 && parts[1] == relative) {
                    // A second entry for the same file is rejected rather than choosing one.
                    if (expected != null) throw new IOException("The installation record contains conflicting files.");
                    expected = parts[0];
                }
            }
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(absolute)) {
                // The hash is written as lowercase hex without dashes. When no entry is found,
                // expected stays null and never matches.
                var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (expected != actual) throw new IOException("The installed repair files changed. Reinstall Personal AI Savepoint before repairing its shortcut.");
            }
        }
    }
}
