/*
 * Drives CheckpointWindow by code through its exposed controls. The tests cover creating and
 * listing projects, saving and reloading notes through a conflict, adding clipboard text as a
 * capture, the handoff review window, and the shortcut repair message. Each window gets a
 * CheckpointStore and a BetaAccessStore over the same TestFolder. Results are read from the status
 * label, the notes box, the store and the system clipboard. Show is called before any click
 * because PerformClick raises Click only on a button that can be selected, which needs it to be
 * visible.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CheckpointDesktop.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ProjectsAreCreatedListedAndLoaded()
        {
            using (var folder = new TestFolder())
            using (var window = new CheckpointWindow(new CheckpointStore(folder.Path), new BetaAccessStore(folder.Path)))
            {
                window.Show();
                // With the name box still empty, create reports the naming rules in the status
                // instead of creating anything.
                window.create.PerformClick();
                Assert.StartsWith("Use 1–64 letters", window.status.Text);
                window.projectName.Text = "Beta";
                window.create.PerformClick();
                window.projectName.Text = "Alpha";
                window.create.PerformClick();
                // The list is sorted even though Beta was created first. The project just created
                // becomes the selection, and its template fills the notes.
                Assert.Equal(new object[] { "Alpha", "Beta" }, window.projects.Items.Cast<object>());
                Assert.Equal("Alpha", window.projects.SelectedItem);
                Assert.Equal(CheckpointStore.Template("Alpha"), window.notes.Text);
                Assert.Contains("no saved revision", window.status.Text);
            }
        }

        [Fact]
        public void NotesAreSavedReloadedAndConflictsKeepTheNotes()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Notes");
                using (var window = new CheckpointWindow(store, new BetaAccessStore(folder.Path)))
                {
                    window.Show();
                    // The CRLF ending must survive the save and load unchanged.
                    window.notes.Text = "# First\r\n";
                    window.save.PerformClick();
                    Snapshot first = store.Load("Notes");
                    Assert.Equal("# First\r\n", first.Markdown);
                    Assert.Contains(first.Revision, window.status.Text);

                    // Another writer saves behind the window, so the revision the window holds is
                    // now stale.
                    store.Save("Notes", first.Revision, "# Other writer\r\n");
                    window.notes.Text = "# Mine\r\n";
                    window.save.PerformClick();
                    // On a conflict the status shows the exception's message, and the user's text
                    // stays in the box so nothing typed is lost.
                    Assert.Equal(new CheckpointConflictException().Message, window.status.Text);
                    Assert.Equal("# Mine\r\n", window.notes.Text);

                    // Text made only of spaces counts as empty and is not saved.
                    window.notes.Text = "   ";
                    window.save.PerformClick();
                    Assert.Equal("Enter a checkpoint before saving.", window.status.Text);
                    // MaxBytes + 1 ASCII characters are one byte over the limit. The refusal names
                    // the size in KiB and leaves the text in the box intact.
                    window.notes.Text = new string('x', CheckpointStore.MaxBytes + 1);
                    window.save.PerformClick();
                    Assert.Contains("32 KiB", window.status.Text);
                    Assert.Equal(CheckpointStore.MaxBytes + 1, window.notes.Text.Length);

                    // Neither refused save reached the store, so reload brings back the other
                    // writer's text.
                    window.reload.PerformClick();
                    Assert.Equal("# Other writer\r\n", window.notes.Text);
                }
            }
        }

        [Fact]
        public void CopiedTextIsAppendedAsUnverifiedCaptureAndSaved()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Capture");
                using (var window = new CheckpointWindow(store, new BetaAccessStore(folder.Path)))
                {
                    window.Show();
                    window.notes.Text = "# Existing\r\n";
                    window.save.PerformClick();
                    // The capture dialog's "Use copied text" button reads this string from the
                    // system clipboard.
                    Clipboard.SetText("An excerpt\nfrom the chat");
                    using (var dialog = window.CreateCaptureDialog())
                    {
                        dialog.Show();
                        // Buttons are found by caption. Saving through the dialog closes it with
                        // OK, and only then is the capture added to the window's notes.
                        TestFolder.Find<Button>(dialog, "Use copied text").PerformClick();
                        TestFolder.Find<Button>(dialog, "2. Save project").PerformClick();
                        Assert.Equal(DialogResult.OK, dialog.DialogResult);
                        window.AppendCapture(dialog);
                    }
                    string saved = store.Load("Capture").Markdown;
                    // The capture follows the existing notes after a blank line, under a heading
                    // marked unverified. The LF breaks in the copied text become CRLF, and the
                    // result is both stored and shown in the box.
                    Assert.StartsWith("# Existing\r\n\r\n## Captured AI text (unverified source material)", saved);
                    Assert.Contains("Method: clipboard\r\n", saved);
                    Assert.EndsWith("\r\n\r\nAn excerpt\r\nfrom the chat\r\n", saved);
                    Assert.Equal(saved, window.notes.Text);
                }
            }
        }

        [Fact]
        public void CopyForAiShowsTheHandoffAndCopiesIt()
        {
            using (var folder = new TestFolder())
            {
                var store = new CheckpointStore(folder.Path);
                store.CreateProject("Handoff");
                using (var window = new CheckpointWindow(store, new BetaAccessStore(folder.Path)))
                {
                    window.Show();
                    // No explicit id is given, so this is the derived desktop id that the review
                    // text is compared against.
                    string id = CheckpointHandoff.ProjectId(store, "Handoff", null);
                    using (var review = window.CreateHandoffWindow())
                    {
                        // Before any save, the review window has exactly one text box. It shows
                        // the guidance plus the ready instructions for revision "NEW", passed
                        // through DisplayText.
                        Assert.Equal(CheckpointWindow.DisplayText(CheckpointHandoff.SessionGuidance(false) + CheckpointHandoff.ReadyInstructions(id, "NEW")), review.Controls.OfType<TextBox>().Single().Text);
                    }
                    window.save.PerformClick();
                    Snapshot saved = store.Load("Handoff");
                    using (var review = window.CreateHandoffWindow())
                    {
                        review.Show();
                        // With "Basic" ticked, Copy puts the Markdown handoff, built with its
                        // fifth argument set to true, followed by the ready instructions for the
                        // saved revision, on the clipboard.
                        TestFolder.Find<CheckBox>(review, "Basic").Checked = true;
                        TestFolder.Find<Button>(review, "Copy").PerformClick();
                        Assert.Equal(CheckpointHandoff.Markdown(store, "Handoff", saved, null, true, CheckpointHandoff.MaxBytes) + CheckpointHandoff.ReadyInstructions(id, saved.Revision), Clipboard.GetText());
                    }
                }
            }
        }

        [Fact]
        public void RepairDesktopShortcutShowsItsError()
        {
            using (var folder = new TestFolder())
            using (var window = new CheckpointWindow(new CheckpointStore(folder.Path), new BetaAccessStore(folder.Path)))
            {
                window.Show();
                window.repair.PerformClick();
                // The repair button's only result checked here is this status message.
                Assert.Equal("Desktop shortcuts can be repaired on Windows.", window.status.Text);
            }
        }
    }
}
