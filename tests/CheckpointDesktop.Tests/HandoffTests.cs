/*
 * Tests the handoff exports that CheckpointHandoff builds from a saved snapshot: how Markdown is
 * fenced, the limits on output size, how project ids are derived or checked, and how a receipt
 * compares with later saves. Each test makes a CheckpointStore in its own TestFolder and creates a
 * project. It then saves with an empty expected revision, as a first save needs, and passes the
 * returned Snapshot to the handoff methods. Any later save must pass the previous Revision.
 */
using System;
using System.IO;
using Xunit;

namespace CheckpointDesktop.Tests
{
    public class HandoffTests
    {
        [Fact]
        public void MarkdownFenceIsLongerThanAnyBacktickRun()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Fence");
                // The body holds a run of five backticks. The expected fence below is six
                // backticks, one more than the longest run, so the body cannot close the block
                // early.
                Snapshot saved = store.Save("Fence", "", "a ````` b `` c");
                string handoff = CheckpointHandoff.Markdown(store, "Fence", saved, null, false, CheckpointHandoff.MaxBytes);
                Assert.EndsWith("\n``````text\na ````` b `` c\n``````\n", handoff);
                // This save chains from saved.Revision. With no backticks in the text, the usual
                // three-backtick fence is expected. The assertion checks only the ending, and it
                // holds here with the fifth argument set to true.
                Snapshot plain = store.Save("Fence", saved.Revision, "no ticks");
                Assert.EndsWith("\n```text\nno ticks\n```\n", CheckpointHandoff.Markdown(store, "Fence", plain, null, true, CheckpointHandoff.MaxBytes));
            }
        }

        [Fact]
        public void OutputBudgetIsBoundedAndNeverTruncates()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Budget");
                Snapshot saved = store.Save("Budget", "", "# Budget");
                // The budget is range-checked first. 1023 is refused and 1024 gets past this
                // check, as the next assertion shows, and MaxBytes + 1 is also refused.
                Assert.Throws<ArgumentException>(() => CheckpointHandoff.Json(store, "Budget", saved, null, 1023));
                Assert.Throws<ArgumentException>(() => CheckpointHandoff.Json(store, "Budget", saved, null, CheckpointHandoff.MaxBytes + 1));
                // A budget of 1024 is in range but too small for this export. The call fails as a
                // whole, and its message says no constraints were cut short, so the output is
                // never partial.
                Assert.Contains("no constraints were truncated", Assert.Throws<InvalidOperationException>(() => CheckpointHandoff.Markdown(store, "Budget", saved, null, false, 1024)).Message);
                Assert.NotNull(CheckpointHandoff.Json(store, "Budget", saved, null, CheckpointHandoff.MaxBytes));
            }
        }

        [Fact]
        public void ProjectIdIsDerivedOrChecked()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                // The second store's path differs only by a trailing slash, and the name differs
                // only in case, yet both calls must give the same derived id.
                Assert.Equal(CheckpointHandoff.ProjectId(store, "MyProject", null), CheckpointHandoff.ProjectId(new CheckpointStore(folder.Path + "/"), "myproject", null));
                // With no explicit id, the result is "desktop:" followed by exactly 64 lowercase
                // hex digits.
                Assert.Matches("\\Adesktop:[0-9a-f]{64}\\z", CheckpointHandoff.ProjectId(store, "MyProject", null));
                // An explicit id made of allowed characters, here letters, dot, underscore, colon
                // and hyphen, comes back unchanged.
                Assert.Equal("a.b_c:d-e", CheckpointHandoff.ProjectId(store, "MyProject", "a.b_c:d-e"));
                // Each of these is refused: empty, starting with a dot, containing a space, ending
                // in a newline, or 129 characters long.
                foreach (string bad in new[] { "", ".start", "has space", "line\n", new string('a', 129) })
                    Assert.Throws<ArgumentException>(() => CheckpointHandoff.ProjectId(store, "MyProject", bad));
            }
        }

        [Fact]
        public void CompareReportsChangesAndRefusesAnotherProjectsReceipt()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("One");
                store.CreateProject("Two");
                Snapshot first = store.Save("One", "", "# One");
                string receipt = Path.Combine(folder.Path, "receipt.json");
                // The receipt is written to a file because Compare takes a path to it, not its
                // text.
                File.WriteAllText(receipt, CheckpointHandoff.Receipt(store, "One", first, null));
                Assert.Contains("\"changed\":false", CheckpointHandoff.Compare(store, "One", first, null, receipt));
                Snapshot second = store.Save("One", first.Revision, "# One, changed");
                // After a new save, the report marks the change and names the new revision right
                // after the flag.
                Assert.Contains("\"changed\":true,\"current_revision\":\"" + second.Revision + "\"", CheckpointHandoff.Compare(store, "One", second, null, receipt));
                // This project has the same text, "# One", but the receipt from project One is
                // still refused, so the receipt's project must match and not only its content.
                Snapshot other = store.Save("Two", "", "# One");
                Assert.Throws<InvalidDataException>(() => CheckpointHandoff.Compare(store, "Two", other, null, receipt));
            }
        }
    }
}
