/*
 * Gives each test its own empty temp folder, deleted on Dispose, and a helper that finds a control
 * by type and caption in a form's control tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CheckpointDesktop.Tests
{
    /// <summary>A fresh folder for one test's store and settings.</summary>
    internal sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits, so each instance gets a new folder name.
        /// </summary>
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "checkpoint-tests-" + Guid.NewGuid().ToString("N"));
        internal TestFolder() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// The folder is deleted recursively. Only IOException is swallowed, so a locked file does
        /// not fail the test, but other exceptions still propagate.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }

        /// <summary>
        /// Searches depth first, going into each child before its next sibling, and returns the
        /// first match or null. A null text matches any control of type T.
        /// </summary>
        internal static T Find<T>(Control parent, string text = null) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T && (text == null || child.Text == text)) return (T)child;
                var found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }
    }
}
