// Stands in for AutoCAD's .NET API (prompt options and results, selection sets and filters).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Cancel, Error, Keyword }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        /// <summary>Enter without an answer returns PromptStatus.None instead of asking again.</summary>
        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        private double defaultValue;

        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;

        /// <summary>Once assigned, Enter takes it.</summary>
        public double DefaultValue
        {
            get => defaultValue;
            set { defaultValue = value; HasDefault = true; }
        }

        internal bool HasDefault { get; private set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }

        /// <summary>The message shows the keywords; globalKeywords lists them separated by spaces.</summary>
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            // In this stub the message is kept as given and is not checked against globalKeywords,
            // unlike AutoCAD, which reads the bracketed keyword list from the message.
            foreach (string keyword in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                Keywords.Add(keyword);
        }

        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class KeywordCollection
    {
        private readonly List<string> names = new List<string>();

        public string Default { get; set; }
        public int Count => names.Count;

        public void Add(string globalName) => names.Add(globalName);

        /// <summary>The keyword equal to the answer, else the first one it begins; case-insensitive.</summary>
        internal string Match(string answer)
        {
            return names.FirstOrDefault(k => k.Equals(answer, StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(k => k.StartsWith(answer, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<KeyValuePair<RXClass, bool>> allowed = new List<KeyValuePair<RXClass, bool>>();

        public PromptEntityOptions(string message) : base(message) { }

        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        public void AddAllowedClass(Type type, bool exactMatch)
        {
            // This stub does not require SetRejectMessage to be called first, unlike AutoCAD,
            // which throws eNotApplicable when AddAllowedClass comes before SetRejectMessage.
            allowed.Add(new KeyValuePair<RXClass, bool>(RXObject.GetClass(type), exactMatch));
        }

        /// <summary>Any class when none was added; else one of the added classes (or, when not exact, derived from one).</summary>
        internal bool Allows(RXClass objectClass)
        {
            return allowed.Count == 0 || allowed.Any(a => a.Value ? objectClass.Name == a.Key.Name : objectClass.IsDerivedFrom(a.Key));
        }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool SingleOnly { get; set; }
    }

    public class SelectionFilter
    {
        private readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value)
        {
            values = value;
        }

        public TypedValue[] GetFilter() => values;

        /// <summary>The DXF names group 0 allows ("LINE,LWPOLYLINE" lists two), or null when it doesn't restrict them.</summary>
        internal string[] DxfNames()
        {
            string[] names = values.Where(v => v.TypeCode == 0)
                .SelectMany(v => ((string)v.Value).Split(',')).Select(n => n.Trim()).ToArray();
            return names.Length == 0 ? null : names;
        }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId) : base(status)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        /// <summary>null unless Status is OK.</summary>
        public SelectionSet Value { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<SelectedObject> items;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            items = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public int Count => items.Count;
        public SelectedObject this[int index] => items[index];

        public ObjectId[] GetObjectIds() => items.Select(i => i.ObjectId).ToArray();

        public IEnumerator<SelectedObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }
}
