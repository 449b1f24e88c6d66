// Stands in for AutoCAD's .NET API (jigs): dragging an entity, driven here by one typed answer per drag.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK, NoChange, Cancel }

    public enum CursorType { Crosshair, RubberBand }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);

        /// <summary>Brings the dragged entity up to date after a sample.</summary>
        internal abstract void Apply();
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected abstract bool Update();

        internal override void Apply() => Update();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);

        internal override void Apply() => WorldDraw(new GraphicsInterface.WorldDraw());
    }

    /// <summary>What a Sampler asks for: each call reads one answer, as the Editor's prompts do.</summary>
    public class JigPrompts
    {
        private readonly Editor editor;

        internal JigPrompts(Editor editor)
        {
            this.editor = editor;
        }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => editor.AskPoint(options.Message, false);

        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options) => editor.AskAngle(options);
    }

    public abstract class JigPromptGeometryOptions : PromptOptions
    {
        protected JigPromptGeometryOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public CursorType Cursor { get; set; }
    }

    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
    }

    public class JigPromptAngleOptions : JigPromptGeometryOptions
    {
        public JigPromptAngleOptions(string message) : base(message) { }
    }
}
