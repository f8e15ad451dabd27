/*
 * Keeps Markdown checkpoints for named projects, one folder per project under Root, with each
 * saved version as a separate file named by an eight-digit sequence number and the SHA-256 of its
 * bytes. Load picks the file with the highest name, checks its bytes against the hash in that
 * name, and falls back to a template when nothing is saved yet. Save is optimistic: the caller
 * passes back the Revision it loaded, and the save fails with CheckpointConflictException if
 * another save has happened since. Saves are serialized by a monitor shared across this process
 * and a byte-range lock on each project's lock file. Files and folders are built under temporary
 * names and then moved into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CheckpointDesktop
{
    /// <summary>
    /// Immutable result of Load or Save. An empty Revision and FilePath mean nothing has been saved
    /// yet, and Markdown then holds the template.
    /// </summary>
    public sealed class Snapshot
    {
        public string Revision { get; private set; }
        public string Markdown { get; private set; }
        public string FilePath { get; private set; }
        internal Snapshot(string revision, string markdown, string filePath)
        {
            Revision = revision; Markdown = markdown; FilePath = filePath;
        }
    }

    public sealed class CheckpointConflictException : IOException
    {
        internal CheckpointConflictException()
            : base("Another save changed this project. Copy your draft, reload the latest checkpoint, and reconcile the two before saving.") { }
    }

    public sealed class CheckpointStore
    {
        /// <summary>
        /// No byte-order mark is written, and invalid input throws instead of being replaced
        /// silently.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// A letter or digit followed by up to 63 more allowed characters, so 1 to 64 characters in
        /// total.
        /// </summary>
        private static readonly Regex NamePattern = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9 _-]{0,63}\z");
        private static readonly Regex DeviceName = new Regex(@"\A(?:CON|AUX|PRN|NUL|COM[0-9]|LPT[0-9])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is the sequence number and group 2 is the lowercase hex hash. Because the number
        /// is always eight digits, ordinal order of names matches numeric order.
        /// </summary>
        private static readonly Regex RevisionName = new Regex(@"\A([0-9]{8})-([0-9a-f]{64})\.md\z");
        private const string Marker = "project.name";
        private const string LockFile = ".save.lock";
        public const int MaxBytes = 32 * 1024;
        /// <summary>
        /// A static monitor, so saves through different CheckpointStore instances in this process
        /// still take turns.
        /// </summary>
        private static readonly object Writers = new object();
        private readonly string projects;
        public string Root { get; private set; }

        public CheckpointStore(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Choose a storage folder.");
            Root = Path.GetFullPath(root); Directory.CreateDirectory(Root);
            projects = Path.Combine(Root, "CheckpointProjects"); Directory.CreateDirectory(projects); CheckPlain(projects);
        }
        private static void CheckPlain(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The checkpoint store cannot follow linked files or folders: " + Path.GetFileName(path));
        }
        private static void CheckName(string name)
        {
            // The pattern allows a trailing space, so it is rejected here. For example, "Notes "
            // and "com1" both fail.
            if (name == null || !NamePattern.IsMatch(name) || name.EndsWith(" ", StringComparison.Ordinal) || DeviceName.IsMatch(name))
                throw new ArgumentException("Use 1–64 letters, digits, spaces, underscores or hyphens. Start with a letter or digit, and avoid Windows device names and trailing spaces.");
        }
        public static string Template(string name)
        {
            CheckName(name);
            return "# " + name + " — checkpoint\r\n\r\n## Goal\r\n\r\n## Decisions and constraints\r\n\r\n## Decision rationale and revisit conditions\r\n\r\n## Privacy and sharing\r\n\r\nPrivate by default. Name the authorized recipient before exporting.\r\n\r\n## Completed work and evidence\r\n\r\n## Open questions\r\n\r\n## Next step and when to stop\r\n";
        }
        public string[] ListProjects()
        {
            CheckPlain(projects); var results = new List<string>();
            foreach (string dir in Directory.GetDirectories(projects))
            {
                string leaf = Path.GetFileName(dir);
                // Skips temporary ".create-" folders from a CreateProject call that is still
                // running or was cut short.
                if (leaf.StartsWith(".", StringComparison.Ordinal)) continue;
                CheckPlain(dir);
                // Folders without a marker file are left out. A marker whose name does not match
                // its folder makes the whole listing throw.
                if (File.Exists(Path.Combine(dir, Marker))) results.Add(ProjectName(dir));
            }
            results.Sort(StringComparer.OrdinalIgnoreCase);
            return results.ToArray();
        }
        public void CreateProject(string name)
        {
            // The folder uses the lowercased name, so "Plan" and "plan" are treated as the same
            // project.
            CheckName(name); CheckPlain(projects); string final = Path.Combine(projects, name.ToLowerInvariant());
            if (Directory.Exists(final) || File.Exists(final)) throw new IOException("A project with this name already exists.");
            string temporary = Path.Combine(projects, ".create-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temporary);
            // The marker and lock file are written before the move, so a visible project folder
            // already has both. Save opens the lock file with FileMode.Open, so it must exist.
            try { File.WriteAllText(Path.Combine(temporary, Marker), name, Utf8); File.WriteAllBytes(Path.Combine(temporary, LockFile), new byte[1]); Directory.Move(temporary, final); }
            finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
        }
        private static string ProjectName(string dir)
        {
            // The pattern allows only ASCII, so a valid name never needs more than 64 bytes.
            string marker = Path.Combine(dir, Marker); string name = Utf8.GetString(ReadBounded(marker, 64)); CheckName(name);
            if (!string.Equals(name.ToLowerInvariant(), Path.GetFileName(dir), StringComparison.Ordinal)) throw new InvalidDataException("Project name does not match its storage folder.");
            return name;
        }
        private string Resolve(string name)
        {
            CheckName(name); CheckPlain(projects); string dir = Path.Combine(projects, name.ToLowerInvariant()); CheckPlain(dir); return dir;
        }
        /// <summary>
        /// Also confirms that the folder's marker matches, and throws if it does not.
        /// </summary>
        internal string RecoveryDirectory(string name) { string dir = Resolve(name); ProjectName(dir); return dir; }
        private static byte[] ReadBounded(string path, int limit)
        {
            CheckPlain(path);
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is checked before the buffer is allocated. The loop below throws if
                // the file turns out shorter than it reported.
                if (source.Length > limit) throw new InvalidDataException("The saved file exceeds its size limit.");
                byte[] bytes = new byte[(int)source.Length]; int offset = 0;
                while (offset < bytes.Length) { int n = source.Read(bytes, offset, bytes.Length - offset); if (n == 0) throw new EndOfStreamException("The saved file changed while reading it."); offset += n; }
                return bytes;
            }
        }
        /// <summary>
        /// Produces 64 lowercase hex characters, the same form that RevisionName group 2 expects.
        /// </summary>
        private static string Fingerprint(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        private static Snapshot Latest(string dir)
        {
            string name = ProjectName(dir); string best = null;
            // Keeps the ordinally greatest matching name. For example, "00000010-…" beats
            // "00000009-…". Temporary ".tmp" files do not match.
            foreach (string file in Directory.EnumerateFiles(dir, "*.md")) { string leaf = Path.GetFileName(file); if (RevisionName.IsMatch(leaf) && (best == null || string.CompareOrdinal(leaf, best) > 0)) best = leaf; }
            // With no saved revisions, the revision is "", so the first Save must pass "" as
            // expectedRevision.
            if (best == null) return new Snapshot("", Template(name), "");
            string path = Path.Combine(dir, best); byte[] bytes = ReadBounded(path, MaxBytes); string expected = RevisionName.Match(best).Groups[2].Value;
            // A file whose bytes no longer match its name stops loading, instead of quietly
            // falling back to an older revision.
            if (Fingerprint(bytes) != expected) throw new InvalidDataException("The latest checkpoint differs from its saved fingerprint. Recover from an earlier revision before continuing.");
            return new Snapshot(Path.GetFileNameWithoutExtension(best), Utf8.GetString(bytes), path);
        }
        public Snapshot Load(string name) { return Latest(Resolve(name)); }
        public Snapshot Save(string name, string expectedRevision, string markdown)
        {
            if (expectedRevision == null) throw new ArgumentNullException("expectedRevision");
            if (string.IsNullOrWhiteSpace(markdown)) throw new ArgumentException("Enter a checkpoint before saving.");
            // The byte count is checked before GetBytes, so an oversized draft is never encoded in
            // full.
            if (Utf8.GetByteCount(markdown) > MaxBytes) throw new ArgumentException("Keep the checkpoint at or below 32 KiB of UTF-8 text.");
            byte[] bytes = Utf8.GetBytes(markdown); string dir = Resolve(name); string lockPath = Path.Combine(dir, LockFile); CheckPlain(lockPath);
            lock (Writers)
            using (var file = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // Makes up to 41 lock attempts with a 25 ms sleep between them, about one second
                // in total, before giving up.
                for (int attempt = 0; ; attempt++) { try { file.Lock(0, 1); break; } catch (IOException) { if (attempt == 40) throw new IOException("Another writer is busy. Keep your draft and try again."); Thread.Sleep(25); } }
                // The latest revision is read again under the lock, so a save that finished while
                // this one waited is detected.
                var current = Latest(dir); if (!string.Equals(expectedRevision, current.Revision, StringComparison.Ordinal)) throw new CheckpointConflictException();
                // For example, "00000007-ab…" gives next = 8, which becomes "00000008-<hash>".
                int next = current.Revision.Length == 0 ? 1 : int.Parse(current.Revision.Substring(0, 8), CultureInfo.InvariantCulture) + 1;
                // The eight-digit field cannot hold more than 99999999.
                if (next > 99999999) throw new IOException("This project has reached its revision limit.");
                string fingerprint = Fingerprint(bytes); string revision = next.ToString("D8", CultureInfo.InvariantCulture) + "-" + fingerprint; string final = Path.Combine(dir, revision + ".md");
                string temporary = Path.Combine(dir, ".save-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Flush(true) pushes the bytes to disk before the move, so a revision name only
                // ever points at a fully written file.
                try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); } File.Move(temporary, final); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                // The snapshot's Revision is what the caller must pass as expectedRevision on its
                // next Save.
                return new Snapshot(revision, markdown, final);
            }
        }
    }
}
