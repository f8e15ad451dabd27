// Stand-in for Windows UI Automation (the UIAutomationClient and UIAutomationTypes assemblies),
// built in their place where the build is not on Windows. It holds just the members that AiCapture
// calls. Its top-level windows are described by files in the folder that the environment variable
// UIA_STANDIN_WINDOWS names: one file "<handle>.txt" a window, its first line the owning process id,
// its second the title, the rest the text of its document, read when asked. No variable or no
// folder: no windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4 }

    public sealed class AutomationProperty { internal AutomationProperty() { } }

    public sealed class AutomationPattern { internal AutomationPattern() { } }

    public sealed class ControlType
    {
        public static readonly ControlType Document = new ControlType();
        internal static readonly ControlType Window = new ControlType();
        internal static readonly ControlType Pane = new ControlType();
        private ControlType() { }
    }

    public class ElementNotAvailableException : InvalidOperationException
    {
        public ElementNotAvailableException() : base("The element is not available.") { }
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
        internal virtual bool Matches(AutomationElement element) { return true; }
    }

    public sealed class PropertyCondition : Condition
    {
        private readonly AutomationProperty property;
        private readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement element) { return property == AutomationElement.ControlTypeProperty && Equals(element.Type, value); }
    }

    public struct AutomationElementInformation
    {
        internal AutomationElementInformation(string name, int processId, int handle) { Name = name; ProcessId = processId; NativeWindowHandle = handle; }
        public string Name { get; }
        public int ProcessId { get; }
        public int NativeWindowHandle { get; }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> items;
        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        private readonly string file;
        internal ControlType Type { get; }
        private AutomationElement(string file, ControlType type) { this.file = file; Type = type; }

        public static AutomationElement RootElement { get { return new AutomationElement(null, ControlType.Pane); } }

        private static string Folder { get { return Environment.GetEnvironmentVariable("UIA_STANDIN_WINDOWS"); } }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            string file = string.IsNullOrEmpty(Folder) ? null : Path.Combine(Folder, hwnd.ToInt64().ToString(CultureInfo.InvariantCulture) + ".txt");
            if (file == null || !File.Exists(file)) throw new ElementNotAvailableException();
            return new AutomationElement(file, ControlType.Window);
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) { return new AutomationElementCollection(Find(scope, condition)); }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = Find(scope, condition);
            return found.Count == 0 ? null : found[0];
        }

        private List<AutomationElement> Find(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            if ((scope & TreeScope.Element) != 0 && condition.Matches(this)) found.Add(this);
            foreach (AutomationElement child in Children())
            {
                if (condition.Matches(child)) found.Add(child);
                if ((scope & TreeScope.Descendants) != 0) found.AddRange(child.Find(TreeScope.Descendants, condition));
            }
            return found;
        }

        private IEnumerable<AutomationElement> Children()
        {
            // Only the root has children: a window's text is its own, with no elements inside.
            if (file != null || string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)) yield break;
            foreach (string path in Directory.GetFiles(Folder, "*.txt"))
            {
                long handle;
                if (long.TryParse(Path.GetFileNameWithoutExtension(path), NumberStyles.None, CultureInfo.InvariantCulture, out handle)) yield return new AutomationElement(path, ControlType.Window);
            }
        }

        public AutomationElementInformation Current
        {
            get
            {
                if (file == null) return new AutomationElementInformation("Desktop", 0, 0);
                string[] lines = Read().Split(new[] { '\n' }, 3);
                if (lines.Length < 2) throw new ElementNotAvailableException();
                return new AutomationElementInformation(lines[1].TrimEnd('\r'), int.Parse(lines[0].Trim(), CultureInfo.InvariantCulture), int.Parse(Path.GetFileNameWithoutExtension(file), CultureInfo.InvariantCulture));
            }
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = file != null && pattern == TextPattern.Pattern ? new TextPattern(this) : null;
            return patternObject != null;
        }

        internal string Read()
        {
            try { return File.ReadAllText(file); }
            catch (IOException) { throw new ElementNotAvailableException(); }
        }
    }

    public sealed class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        private readonly AutomationElement element;
        internal TextPattern(AutomationElement element) { this.element = element; }
        public TextPatternRange DocumentRange { get { return new TextPatternRange(element); } }
    }

    public sealed class TextPatternRange
    {
        private readonly AutomationElement element;
        internal TextPatternRange(AutomationElement element) { this.element = element; }

        public string GetText(int maxLength)
        {
            string[] lines = element.Read().Split(new[] { '\n' }, 3);
            string text = lines.Length < 3 ? "" : lines[2];
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
