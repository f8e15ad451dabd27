/*
 * Entry point. With no arguments it opens the main window; with any arguments it runs the command
 * line, writing to standard output, and never creates a window. Run parses the options, checks
 * that exactly one action was given with valid companions, then sends the request to
 * CheckpointHandoff and writes the result as UTF-8 without a byte order mark. The window and the
 * command line share one folder under local application data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CheckpointDesktop
{
    internal static class Program
    {
        internal const string Usage = "Usage: CheckpointDesktop.exe --discover | --project NAME (--format json|markdown|basic [--max-bytes N] | --receipt | --compare-receipt FILE) [--project-id ID]";

        /// <summary>
        /// The store root and settings folder that the window and the command line share.
        /// </summary>
        internal static string DefaultRoot
        {
            // The folder sits under the user's local application data.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CheckpointDesktop"); }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Any argument at all selects command-line mode, and the process exit code is Run's
            // result.
            if (args.Length > 0) return Run(DefaultRoot, args, Console.OpenStandardOutput(), Console.Error);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CheckpointWindow(new CheckpointStore(DefaultRoot), new BetaAccessStore(DefaultRoot)));
            return 0;
        }

        /// <summary>
        /// Runs the command line: 0 with the document on output, 1 with an error's message, 2 with
        /// the usage line.
        /// </summary>
        internal static int Run(string root, string[] args, Stream output, TextWriter error)
        {
            string project = null, format = null, projectId = null, compare = null, budget = null;
            bool discover = false, receipt = false;
            // Options that take a value consume the next argument; --discover and --receipt take
            // none and continue directly.
            for (int i = 0; i < args.Length; i++)
            {
                // Null when the option is the last argument, which the check below rejects.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--discover": discover = true; continue;
                    case "--receipt": receipt = true; continue;
                    case "--project": project = value; break;
                    case "--format": format = value; break;
                    case "--project-id": projectId = value; break;
                    case "--compare-receipt": compare = value; break;
                    case "--max-bytes": budget = value; break;
                    // Any unknown argument, including a stray value, ends the run with the usage
                    // line.
                    default: error.WriteLine(Usage); return 2;
                }
                if (value == null) { error.WriteLine(Usage); return 2; }
                // Skips the value that was just consumed.
                i++;
            }
            // Replaced only when a valid --max-bytes is parsed.
            int maxBytes = CheckpointHandoff.MaxBytes;
            int actions = (discover ? 1 : 0) + (receipt ? 1 : 0) + (format != null ? 1 : 0) + (compare != null ? 1 : 0);
            // Exactly one action is allowed. --project is required except with --discover, where
            // it and --project-id are rejected. --max-bytes is accepted only with --format and
            // must be plain digits, since NumberStyles.None rejects signs and spaces. For example,
            // "--project A --format json --max-bytes 4096" passes with maxBytes 4096.
            if (actions != 1 || discover != (project == null) || (discover && projectId != null) || (budget != null && (format == null || !int.TryParse(budget, NumberStyles.None, CultureInfo.InvariantCulture, out maxBytes))) || (format != null && format != "json" && format != "markdown" && format != "basic"))
            {
                error.WriteLine(Usage);
                return 2;
            }
            try
            {
                var store = new CheckpointStore(root);
                string text;
                if (discover) text = CheckpointHandoff.Discover(store);
                else
                {
                    // Every action except --discover loads the project first, so a load error
                    // returns 1.
                    Snapshot snapshot = store.Load(project);
                    if (receipt) text = CheckpointHandoff.Receipt(store, project, snapshot, projectId);
                    else if (compare != null) text = CheckpointHandoff.Compare(store, project, snapshot, projectId, compare);
                    else if (format == "json") text = CheckpointHandoff.Json(store, project, snapshot, projectId, maxBytes);
                    else text = CheckpointHandoff.Markdown(store, project, snapshot, projectId, format == "basic", maxBytes);
                }
                // Encoded without a byte order mark, so the output starts at its first character.
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message is written, without a stack trace.
                error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
