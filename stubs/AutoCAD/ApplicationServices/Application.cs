// Stands in for AutoCAD's .NET API (Application): the WinForms dialog host and the document manager.
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }
}
