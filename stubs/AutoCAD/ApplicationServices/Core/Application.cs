// Stands in for AutoCAD's .NET API (Core.Application): documents and system variables.
using System;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    // The members that name WPF types are in WpfWindows.cs, so that this part runs where WPF is absent.
    public static partial class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "BLOCKEDITOR":
                    return (short)0; // no block editor here: always model or paper space
                default:
                    throw new ArgumentException("Unknown system variable " + name, nameof(name));
            }
        }
    }
}
