// Stands in for AutoCAD's .NET API (WorldDraw): a jig's preview drawing; nothing is shown here.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldDraw
    {
        internal WorldDraw() { }
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }

    public class WorldGeometry
    {
        internal WorldGeometry() { }

        /// <summary>Accepts the entity for the preview.</summary>
        public bool Draw(Entity value) => true;
    }
}
