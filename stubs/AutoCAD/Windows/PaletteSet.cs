// Stands in for AutoCAD's .NET API (PaletteSet): a docking window of WPF panels. WPF-typed: it only builds here.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        // Kept as object, so that a palette set class can load (if not show) where WPF is missing.
        private readonly List<object> palettes = new List<object>();

        public PaletteSet(string name, string cmd, Guid toolID) { }

        public bool Visible { get; set; }
        public System.Drawing.Size Size { get; set; }

        public void AddVisual(string name, Visual control) => palettes.Add(control);

        public void Remove(int index) => palettes.RemoveAt(index);
    }
}
