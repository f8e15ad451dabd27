/*
 * Tests CheckpointStore's rules for project names, the chain of revisions that turns stale saves
 * into conflicts, the byte limit on saved notes, and the check that finds a changed revision file.
 * Each test has its own TestFolder, so no two stores share files, and each save passes the
 * revision it expects to replace.
 */
using System;
using System.IO;
using Xunit;

namespace CheckpointDesktop.Tests
{
    public class StoreTests
    {
        [Fact]
        public void NamesFollowTheRules()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                // Names refused here: empty, a leading or trailing space, reserved device names in
                // upper or lower case, a slash, "..", and a length of 65.
                foreach (string bad in new[] { "", " lead", "trail ", "COM1", "nul", "a/b", "..", new string('a', 65) })
                    Assert.Throws<ArgumentException>(() => store.CreateProject(bad));
                store.CreateProject("Good name_1-x");
                // Names are unique without regard to case. The clash raises IOException, and only
                // the first name is listed.
                Assert.Throws<IOException>(() => store.CreateProject("GOOD NAME_1-X"));
                Assert.Equal(new[] { "Good name_1-x" }, store.ListProjects());
            }
        }

        [Fact]
        public void RevisionsCountUpAndConflictsAreRefused()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Order");
                // A fresh project can be loaded before any save, and its Revision starts the chain
                // used in the loop.
                Snapshot last = store.Load("Order");
                for (int i = 1; i <= 11; i++) last = store.Save("Order", last.Revision, "# Revision " + i);
                // After eleven saves the revision starts with 11, padded with zeros to eight
                // digits and followed by a hyphen.
                Assert.StartsWith("00000011-", last.Revision);
                Assert.Equal("# Revision 11", store.Load("Order").Markdown);
                // The empty expected revision is stale once saves exist, so the store refuses it
                // as a conflict.
                Assert.Throws<CheckpointConflictException>(() => store.Save("Order", "", "# Stale"));
                // 'é' takes two bytes in UTF-8, so MaxBytes / 2 + 1 of them go past MaxBytes. This
                // shows the limit counts bytes, not characters.
                Assert.Throws<ArgumentException>(() => store.Save("Order", last.Revision, new string('é', CheckpointStore.MaxBytes / 2 + 1)));
                // Neither refused save changed the stored head revision.
                Assert.Equal(last.Revision, store.Load("Order").Revision);
            }
        }

        [Fact]
        public void ChangedRevisionFileIsRefused()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Tamper");
                Snapshot saved = store.Save("Tamper", "", "# Original");
                // Writing straight to the revision file changes it behind the store's back. Load
                // must then refuse it with InvalidDataException.
                File.WriteAllText(saved.FilePath, "# Edited");
                Assert.Throws<InvalidDataException>(() => store.Load("Tamper"));
            }
        }
    }
}
