/*
 * Hosts the main WPF view in one dockable palette set and exposes commands to show it or open the
 * settings view inside it. The show command creates a single static instance on first use and
 * reuses it afterwards. The hosted view lives in a static field, so OpenSettings and
 * ResetPaletteSetGUI can swap its content or rebuild it.
 */
#nullable disable
using System;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using Size = System.Drawing.Size;

namespace CadDash
{
    public class CadDashPaletteSet : PaletteSet
    {
        private static CadDashPaletteSet instance = null;
        private static MainGUI _mainGUI = null;
        private const string name = "CadDash"; // Should not contain spaces
        private const string showCommand = "CD_DrawGUI";
        private static Guid guid = new Guid("aed518dc-a6b3-4905-b42d-a438a9b974da");

        public CadDashPaletteSet()
            : base(name, showCommand, guid)
        {

            this.Visible = true;

            // Screen scaling
            double widthRatio = SystemParameters.PrimaryScreenWidth / 2560d;
            // Size scales linearly from a 2560×1440 reference; on 1920×1080 both ratios are 0.75,
            // giving 338×285, and the minimum check below raises the height to 300.
            double heightRatio = SystemParameters.PrimaryScreenHeight / 1440;

            // Set default size based on screen resolution
            this.Size = new Size(
                (int)Math.Round(450d * widthRatio),
                (int)Math.Round(380d * heightRatio));

            // Enforce minimum size
            int minWidth = 300;
            int minHeight = 300;

            if (this.Size.Width < minWidth)
            {this.Size = new Size(minWidth, this.Size.Height);}

            if (this.Size.Height < minHeight)
            {this.Size = new Size(this.Size.Width, minHeight);}

            _mainGUI = new MainGUI();
            // The palette is added under the set's name; ResetPaletteSetGUI later removes it by
            // index 0 and re-adds it the same way.
            this.AddVisual(name, _mainGUI);
        }

        [CommandMethod(showCommand)]
        public static void DrawPaletteSetCommand()
        {
            if (instance == null)
                instance = new CadDashPaletteSet();
            instance.Visible = true;
        }

        [CommandMethod("CD_OpenSettings")]
        public static void OpenSettings()
        {
            // Ensures instance and _mainGUI exist before the content is replaced; on a first call
            // _mainGUI would otherwise still be null.
            DrawPaletteSetCommand();
            _mainGUI.CategoryGUIContent.Content = new SettingsGUI();
        }

        public static void ResetPaletteSetGUI()
        {
            if (instance != null)
            {
                // Replaces the hosted view with a fresh MainGUI, so any state held by the old view
                // is dropped; does nothing before the palette has first been shown.
                instance.Remove(0);
                _mainGUI = new MainGUI();
                instance.AddVisual(name, _mainGUI);
            }
        }
    }
}
