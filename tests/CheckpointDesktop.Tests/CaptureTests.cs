using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CheckpointDesktop.Tests
{
    public class CaptureTests
    {
        private const string Id = "desktop:abc";
        private const string Base = "00000001-" + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        private static string Block(string projectId, string baseRevision, string markdown, string newline = "\n")
        {
            return "<<<SAVEPOINT_READY_V1>>>" + newline + "project_id: " + projectId + newline + "base_revision: " + baseRevision + newline + newline + markdown + newline + "<<<END_SAVEPOINT_READY_V1>>>" + newline;
        }

        private static Process StartBrowserNamedProcess(string folder)
        {
            string program = Path.Combine(folder, "firefox");
            File.Copy("/bin/sleep", program);
            return Process.Start(new ProcessStartInfo(program, "120") { UseShellExecute = false });
        }

        [Fact]
        public void ReadAndSaveStoresTheReadyCheckpointThroughTheWorker()
        {
            using (var folder = new TestFolder())
            using (Process browser = StartBrowserNamedProcess(folder.Path))
            {
                try
                {
                    var store = new CheckpointStore(Path.Combine(folder.Path, "store"));
                    store.CreateProject("Chat");
                    string windows = Path.Combine(folder.Path, "windows");
                    Directory.CreateDirectory(windows);
                    Environment.SetEnvironmentVariable("UIA_STANDIN_WINDOWS", windows);
                    string id = CheckpointHandoff.ProjectId(store, "Chat", null);
                    File.WriteAllText(Path.Combine(windows, "4242.txt"), browser.Id + "\nChat — AI\nPlease save.\n```text\n" + Block(id, "NEW", "# Saved by AI\n\nNext step.") + "```\n");
                    using (var window = new CheckpointWindow(store, new BetaAccessStore(folder.Path)))
                    {
                        window.Show();
                        using (AiCaptureDialog dialog = window.CreateCaptureDialog())
                        {
                            dialog.Show();
                            var list = TestFolder.Find<ComboBox>(dialog);
                            for (var wait = Stopwatch.StartNew(); list.Items.Count == 0 && wait.ElapsedMilliseconds < 5000;) Application.DoEvents();
                            Assert.Equal("Chat — AI — firefox", list.Items.Cast<object>().Single().ToString());
                            TestFolder.Find<Button>(dialog, "Read && save checkpoint").PerformClick();
                            for (var wait = Stopwatch.StartNew(); store.Load("Chat").Revision.Length == 0 && wait.ElapsedMilliseconds < 30000;) Application.DoEvents();
                            Snapshot saved = store.Load("Chat");
                            Assert.Equal("# Saved by AI\n\nNext step.", saved.Markdown);
                            Assert.Equal("# Saved by AI\r\n\r\nNext step.", window.notes.Text);
                            var receipt = TestFolder.Find<Button>(dialog, "Copy saved receipt for AI");
                            for (var wait = Stopwatch.StartNew(); !receipt.Enabled && wait.ElapsedMilliseconds < 5000;) Application.DoEvents();
                            receipt.PerformClick();
                            Assert.Contains("base_revision: " + saved.Revision + "\r\n", Clipboard.GetText());
                        }
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("UIA_STANDIN_WINDOWS", null);
                    browser.Kill();
                }
            }
        }

        [Fact]
        public void WorkerRefusesWindowsThatAreGoneOrChanged()
        {
            using (var folder = new TestFolder())
            using (Process browser = StartBrowserNamedProcess(folder.Path))
            {
                try
                {
                    Environment.SetEnvironmentVariable("UIA_STANDIN_WINDOWS", folder.Path);
                    File.WriteAllText(Path.Combine(folder.Path, "7.txt"), browser.Id + "\nChat\nSome text");
                    AiCaptureWindow listed = AiCapture.ListWindows().Single();
                    Assert.True(AiCapture.Worker(listed.ProcessId, listed.ProcessStart, 7, "t").Success);
                    Assert.Contains("another program", AiCapture.Worker(listed.ProcessId + 1, listed.ProcessStart, 7, "t").Notice);
                    Assert.Contains("restarted", AiCapture.Worker(listed.ProcessId, listed.ProcessStart - 5, 7, "t").Notice);
                    Assert.False(AiCapture.Worker(listed.ProcessId, listed.ProcessStart, 8, "t").Success);
                    File.WriteAllText(Path.Combine(folder.Path, "9.txt"), browser.Id + "\nEmpty chat\n \n\n");
                    Assert.Contains("no text", AiCapture.Worker(listed.ProcessId, listed.ProcessStart, 9, "t").Notice);
                    browser.Kill();
                    browser.WaitForExit();
                    AiCaptureResult ended = AiCapture.Worker(listed.ProcessId, listed.ProcessStart, 7, "t");
                    Assert.False(ended.Success);
                    Assert.Contains("closed", ended.Notice);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("UIA_STANDIN_WINDOWS", null);
                    if (!browser.HasExited) browser.Kill();
                }
            }
        }

        [Theory]
        [InlineData("1 2 3")]
        [InlineData("+1 2 3 0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("0 2 3 0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("1 2 3 0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef")]
        public void WorkerExitsTwoOnMalformedArguments(string arguments)
        {
            string worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CheckpointAiCapture.exe");
            using (Process process = Process.Start(new ProcessStartInfo(worker, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Assert.Equal("", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
                Assert.Equal(2, process.ExitCode);
            }
        }

        [Fact]
        public void ParseReturnsTheOneMatchingBlock()
        {
            string older = Block(Id, "00000000-" + new string('0', 64), "# Old");
            Assert.Equal("# New\n\nbody", ReadyCheckpoint.Parse("chat\n" + older + "more chat\n" + Block(Id, Base, "# New\n\nbody") + "```", Id, Base));
            Assert.Equal("# New\r\n\r\nbody", ReadyCheckpoint.Parse(Block(Id, Base, "# New\r\n\r\nbody", "\r\n"), Id, Base));
            Assert.Equal("# NEW", ReadyCheckpoint.Parse("see `<<<SAVEPOINT_READY_V1>>>` above\n" + Block(Id, "NEW", "# NEW"), Id, "NEW"));
        }

        [Theory]
        [InlineData("other project", "another project")]
        [InlineData("other base", "another revision")]
        [InlineData("none", "No ready checkpoint")]
        [InlineData("twice", "more than one")]
        [InlineData("unclosed", "closing marker is missing")]
        [InlineData("empty", "empty")]
        [InlineData("marker inside", "reserved marker text")]
        [InlineData("mixed line endings", "closing marker is missing")]
        public void ParseRefusesWhatIsNotOneCompleteMatchingBlock(string kind, string message)
        {
            string text =
                kind == "other project" ? Block("desktop:other", Base, "# A") :
                kind == "other base" ? Block(Id, "NEW", "# A") :
                kind == "none" ? "Just a chat about <<<SAVEPOINT_READY_V1>>> markers." :
                kind == "twice" ? Block(Id, Base, "# A") + Block(Id, Base, "# B") :
                kind == "unclosed" ? Block(Id, Base, "# A").Replace("<<<END_SAVEPOINT_READY_V1>>>\n", "") + Block(Id, "NEW", "# B") :
                kind == "empty" ? Block(Id, Base, "") :
                kind == "marker inside" ? Block(Id, Base, "# A <<<END_SAVEPOINT_READY_V1>>> B") :
                Block(Id, Base, "# A", "\r\n").Replace("\r\n<<<END", "\n<<<END");
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => ReadyCheckpoint.Parse(text, Id, Base)).Message);
        }
    }
}
