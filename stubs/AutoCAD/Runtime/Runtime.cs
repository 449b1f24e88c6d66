// Stands in for AutoCAD's .NET API (Runtime: commands, extension applications, runtime classes, exceptions).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16, NoTileMode = 32, NoPaperSpace = 64, Session = 2097152 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>
    /// This exception carries only a message; AutoCAD's Runtime.Exception is built from an
    /// ErrorStatus code and exposes it.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public abstract class RXObject : IDisposable
    {
        /// <summary>Class and DXF names as AutoCAD gives them.</summary>
        private static readonly Dictionary<Type, string[]> Names = new[]
        {
            typeof(Line), typeof(Polyline), typeof(DBText), typeof(AttributeDefinition), typeof(AttributeReference), typeof(BlockReference),
            typeof(Hatch), typeof(Table), typeof(Viewport), typeof(Layout), typeof(DBDictionary), typeof(Xrecord), typeof(BlockTableRecord),
            typeof(LayerTableRecord), typeof(LinetypeTableRecord), typeof(TextStyleTableRecord), typeof(DBObject), typeof(Entity), typeof(Curve)
        }.Zip(("AcDbLine LINE,AcDbPolyline LWPOLYLINE,AcDbText TEXT,AcDbAttributeDefinition ATTDEF,AcDbAttribute ATTRIB,AcDbBlockReference INSERT," +
            "AcDbHatch HATCH,AcDbTable ACAD_TABLE,AcDbViewport VIEWPORT,AcDbLayout LAYOUT,AcDbDictionary DICTIONARY,AcDbXrecord XRECORD," +
            "AcDbBlockTableRecord BLOCK_RECORD,AcDbLayerTableRecord LAYER,AcDbLinetypeTableRecord LTYPE,AcDbTextStyleTableRecord STYLE,AcDbObject ,AcDbEntity ,AcDbCurve ")
            .Split(','), (t, n) => (t, n.Split(' '))).ToDictionary(p => p.t, p => p.Item2);
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();

        public static RXClass GetClass(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out RXClass rx))
                {
                    string[] names = Names.TryGetValue(type, out string[] n) ? n : new[] { "AcDb" + type.Name, type.Name.ToUpperInvariant() };
                    Classes[type] = rx = new RXClass(type, names[0], names[1]);
                }
                return rx;
            }
        }

        /// <summary>
        /// Dispose does nothing here; in AutoCAD, disposing an RXObject wrapper releases the native
        /// object it wraps.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class RXClass
    {
        private readonly Type type;
        internal RXClass(Type type, string name, string dxfName) { this.type = type; Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
        public bool IsDerivedFrom(RXClass other) => other.type.IsAssignableFrom(type);
        public override string ToString() => Name;
    }
}
