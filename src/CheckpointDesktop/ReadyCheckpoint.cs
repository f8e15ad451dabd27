using System;
using System.Collections.Generic;
using System.IO;

namespace CheckpointDesktop
{
    /// <summary>
    /// Reads the ready blocks that CheckpointHandoff's ReadyFormat asks an AI to write, and returns
    /// the Markdown of the one complete block for the expected project and base revision.
    /// </summary>
    internal static class ReadyCheckpoint
    {
        private const string Open = "<<<SAVEPOINT_READY_V1>>>";
        private const string Close = "<<<END_SAVEPOINT_READY_V1>>>";

        internal static string Parse(string text, string expectedProjectId, string expectedBaseRevision)
        {
            List<int> opens = Standalone(text, Open), closes = Standalone(text, Close);
            bool otherProject = false, otherBase = false;
            string markdown = null, problem = null;
            int matches = 0;
            for (int i = 0; i < opens.Count; i++)
            {
                int position = opens[i] + Open.Length;
                // The marker line's own ending is the header's line ending.
                string newline = string.CompareOrdinal(text, position, "\r\n", 0, 2) == 0 ? "\r\n" : "\n";
                position += newline.Length;
                string projectLine = Line(text, ref position, newline), baseLine = Line(text, ref position, newline), blank = Line(text, ref position, newline);
                if (projectLine == null || baseLine == null || blank != "" || !projectLine.StartsWith("project_id: ", StringComparison.Ordinal) || !baseLine.StartsWith("base_revision: ", StringComparison.Ordinal)) continue;
                if (projectLine.Substring(12) != expectedProjectId) { otherProject = true; continue; }
                if (baseLine.Substring(15) != expectedBaseRevision) { otherBase = true; continue; }
                matches++;
                // An older block may follow, so a closing marker only counts before the next
                // opening marker.
                int end = i + 1 < opens.Count ? opens[i + 1] : text.Length;
                int found = closes.FindIndex(index => index > position - newline.Length && index < end && string.CompareOrdinal(text, index - newline.Length, newline, 0, newline.Length) == 0);
                if (found < 0) { problem = "The ready checkpoint for this project is not complete yet: its closing marker is missing. Wait until the AI has finished, then read again."; continue; }
                int close = closes[found];
                string body = close - newline.Length > position ? text.Substring(position, close - newline.Length - position) : "";
                if (string.IsNullOrWhiteSpace(body)) problem = "The ready checkpoint for this project is empty.";
                else if (body.Contains(Open) || body.Contains(Close)) problem = "The ready checkpoint's notes contain reserved marker text. Ask the AI for a checkpoint without it.";
                else markdown = body;
            }
            if (matches > 1) throw new InvalidDataException("The window holds more than one ready checkpoint for this project and revision. Ask the AI for one new ready checkpoint.");
            if (matches == 0)
            {
                if (otherProject) throw new InvalidDataException("The ready checkpoint in this window is for another project. Select that project, or use Copy for AI for this one.");
                if (otherBase) throw new InvalidDataException("The ready checkpoint in this window builds on another revision. Use Copy for AI to give the chat the current revision, then ask again.");
                throw new InvalidDataException("No ready checkpoint for this project was found in this window.");
            }
            if (problem != null) throw new InvalidDataException(problem);
            return markdown;
        }

        /// <summary>
        /// The positions where the marker stands alone on its line.
        /// </summary>
        private static List<int> Standalone(string text, string marker)
        {
            var found = new List<int>();
            for (int index = text.IndexOf(marker, StringComparison.Ordinal); index >= 0; index = text.IndexOf(marker, index + 1, StringComparison.Ordinal))
            {
                int after = index + marker.Length;
                if ((index == 0 || text[index - 1] == '\n') && (after == text.Length || text[after] == '\r' || text[after] == '\n')) found.Add(index);
            }
            return found;
        }

        private static string Line(string text, ref int position, string newline)
        {
            int end = position > text.Length ? -1 : text.IndexOf(newline, position, StringComparison.Ordinal);
            if (end < 0) return null;
            string line = text.Substring(position, end - position);
            position = end + newline.Length;
            return line;
        }
    }
}
