// Stands in for AutoCAD's .NET API (Core.Application): showing WPF windows. Kept apart: WPF is missing under Mono.
using System.Windows;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static bool? ShowModalWindow(Window window) => window.ShowDialog();

        public static void ShowModelessWindow(Window window) => window.Show();
    }
}
