// A stand-in of the host's .NET API: only the members that the add-in calls, working on the
// plain-text design file that Host opens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.ECObjects.Instance;

namespace Bentley.MstnPlatformNET
{
    /// <summary>
    /// Only ForwardDepth and BackDepth, fields 4 and 5 of the line, are found whatever the class,
    /// and the three flags are ignored; a real EC instance finds any property its EC class defines.
    /// </summary>
    public class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
    }

    public abstract class AddIn
    {
        public class ReloadEventArgs : EventArgs { }
        public class UnloadedEventArgs : EventArgs { }
        public class UnloadingEventArgs : EventArgs { }

        protected AddIn(IntPtr mdlDesc) { }

        public string MdlTaskId => ((AddInAttribute)Attribute.GetCustomAttribute(GetType(), typeof(AddInAttribute))).MdlTaskID;

        public event Action<AddIn, ReloadEventArgs> ReloadEvent;
        public event Action<AddIn, UnloadedEventArgs> UnloadedEvent;

        protected abstract int Run(string[] commandLine);

        protected virtual void OnUnloading(UnloadingEventArgs eventArgs) { }

        internal int Load(string[] commandLine) => Run(commandLine);

        internal void Unload()
        {
            OnUnloading(new UnloadingEventArgs());
            UnloadedEvent?.Invoke(this, new UnloadedEventArgs());
        }
    }

    public class Session
    {
        public static Session Instance { get; } = new Session();

        internal DgnFile ActiveFile;

        public DgnFile GetActiveDgnFile() => ActiveFile;

        public DgnModel GetActiveDgnModel() => ActiveFile?.Model;
    }
}

namespace Bentley.DgnPlatformNET
{
    // The design file: its first line the UORs per master unit, then one EC instance a line,
    // group,boundary,visible|invisible,class,ForwardDepth,BackDepth.
    public class DgnFile
    {
        private readonly string path;
        private readonly string header;
        private readonly List<string[]> lines;
        internal readonly DgnModel Model = new DgnModel();

        internal DgnFile(string path)
        {
            this.path = path;
            string[] text = File.ReadAllLines(path);
            header = text[0];
            Model.Info.UorPerMaster = double.Parse(header, CultureInfo.InvariantCulture);
            lines = text.Skip(1).Where(l => l.Trim() != "").Select(l => l.Split(',')).ToList();
            Model.Groups = lines.GroupBy(f => f[0]).Select(g => new NamedBoundaryGroup(g.GroupBy(f => f[1]).Select(b => new NamedBoundary(b.ToList())))).ToList();
        }

        internal void Save() => File.WriteAllLines(path, new[] { header }.Concat(lines.Select(f => string.Join(",", f))));
    }

    public class DgnModel
    {
        internal readonly ModelInfo Info = new ModelInfo();
        internal List<NamedBoundaryGroup> Groups;

        public ModelInfo GetModelInfo() => Info;
    }

    public class ModelInfo
    {
        public double UorPerMaster { get; internal set; }
    }

    public class NamedBoundaryGroup
    {
        internal readonly List<NamedBoundary> Boundaries;

        internal NamedBoundaryGroup(IEnumerable<NamedBoundary> boundaries) { Boundaries = boundaries.ToList(); }
    }

    public class NamedBoundary
    {
        internal NamedBoundary(List<string[]> instances) { Element = new Element { IsInvisible = instances[0][2] == "invisible", Instances = instances }; }

        // The element that is drawn; here the same one that carries the EC instances.
        public Element GraphicalElement => Element;

        public Element Element { get; }
    }

    public class Element
    {
        internal List<string[]> Instances;

        public bool IsInvisible { get; internal set; }
    }

    public class NamedBoundaryGroupCollection : List<NamedBoundaryGroup>
    {
        public NamedBoundaryGroupCollection(DgnModel model) : base(model.Groups) { }
    }

    public class NamedBoundaryCollection : List<NamedBoundary>
    {
        public NamedBoundaryCollection(DgnModel model, NamedBoundaryGroup group) : base(group.Boundaries) { }
    }
}

namespace Bentley.DgnPlatformNET.DgnEC
{
    public enum ECQueryProcessFlags { SearchAllClasses }

    public interface IDgnECInstance
    {
        ECDefinition ClassDefinition { get; }
        ECPropertyValue FindPropertyValue(string accessString, bool first, bool second, bool third);
        void SetDouble(string accessString, double value);
        void WriteChanges();
    }

    public class DgnECManager
    {
        public static DgnECManager Manager { get; } = new DgnECManager();

        public IEnumerable<IDgnECInstance> GetElementProperties(Element element, ECQueryProcessFlags flags)
        {
            return element.Instances.Select(stored => new WorkingCopy(stored)).ToList();
        }

        // A copy of a line's fields: SetDouble changes the copy, WriteChanges stores it in the line.
        private class WorkingCopy : IDgnECInstance
        {
            private static readonly string[] Properties = { "ForwardDepth", "BackDepth" };
            private readonly string[] stored;
            private readonly string[] fields;

            internal WorkingCopy(string[] stored)
            {
                this.stored = stored;
                fields = (string[])stored.Clone();
            }

            public ECDefinition ClassDefinition => new ECDefinition(fields[3]);

            public ECPropertyValue FindPropertyValue(string accessString, bool first, bool second, bool third)
            {
                int index = Array.IndexOf(Properties, accessString);
                return index < 0 ? null : new ECPropertyValue(fields[4 + index]);
            }

            public void SetDouble(string accessString, double value)
            {
                fields[4 + Array.IndexOf(Properties, accessString)] = value.ToString(CultureInfo.InvariantCulture);
            }

            public void WriteChanges() => fields.CopyTo(stored, 0);
        }
    }
}

namespace Bentley.ECObjects.Instance
{
    // The definition of an EC class, or of a property's type.
    public class ECDefinition
    {
        internal ECDefinition(string name) { Name = name; }

        public string Name { get; }
    }

    public class ECPropertyValue
    {
        private readonly string text;

        internal ECPropertyValue(string text) { this.text = text; }

        public bool IsNull => text == "";

        /// <summary>
        /// The type is inferred from the stored text: an empty field, or one that parses as an
        /// invariant-culture double, reads as double, and anything else reads as string; a real EC
        /// property value takes its type from the property's declaration in the class schema,
        /// whatever the value holds.
        /// </summary>
        public ECDefinition Type => new ECDefinition(IsNull || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? "double" : "string");
    }
}
