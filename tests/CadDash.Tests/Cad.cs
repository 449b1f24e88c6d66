using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using CadDash.Properties;
using Xunit;

// The plug-in keeps its state in statics (settings, licence status, active document): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CadDash.Tests
{
    /// <summary>
    /// Does AutoCAD's and the user's part: loads the plug-in once behind a fresh trial, opens drawings,
    /// types the answers to the prompts and reads the command line.
    /// </summary>
    internal static class Cad
    {
        private static string loadOutput;

        internal static string BundleFolder => Path.GetDirectoryName(typeof(PluginInitializer).Assembly.Location);

        /// <summary>
        /// Loads the plug-in as AutoCAD does, with settings that point nowhere and a user profile of
        /// its own, so the real trial starts. Returns what the load printed.
        /// </summary>
        internal static string Load()
        {
            if (loadOutput == null)
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "caddash-tests-" + Guid.NewGuid().ToString("N")));
                Settings.Default.StreetSignFilePath = "";
                Settings.Default.LineTypeFilePath = Path.Combine(Path.GetTempPath(), "missing.lin");
                Settings.Default.LineWidthFilePath = "";
                NewDrawing();
                loadOutput = Run("", () => new PluginInitializer().Initialize());
            }
            return loadOutput;
        }

        internal static Database NewDrawing(UnitsValue units = UnitsValue.Meters)
        {
            Database database = Application.DocumentManager.Add(null).Database;
            database.Insunits = units;
            return database;
        }

        /// <summary>Runs the action with the given lines typed at its prompts; returns what it printed.</summary>
        internal static string Run(string input, Action action)
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try { action(); }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        /// <summary>Runs the action inside a command transaction, as the commands do.</summary>
        internal static string InCommand(string input, Action<Transaction> action) =>
            Run(input, () => Active.UsingLockedTransaction(action));

        internal static List<T> Space<T>(ObjectId spaceId) where T : Entity
        {
            using (Transaction tr = Active.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                return space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
            }
        }

        internal static List<T> ModelSpace<T>() where T : Entity
        {
            using (Transaction tr = Active.Database.TransactionManager.StartTransaction())
                return Space<T>(((BlockTable)tr.GetObject(Active.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace]);
        }

        internal static string TypeTag(Entity entity)
        {
            using (Transaction tr = Active.Database.TransactionManager.StartTransaction())
                return CommandUtilites.GetXrecord(entity, Constants.TypeIdentifierKey, tr);
        }

        /// <summary>Adds a polyline through the given x, y pairs to model space and returns its handle.</summary>
        internal static string AddPolyline(string linetype, params double[] xy)
        {
            var polyline = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++)
                polyline.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            if (linetype != null)
                polyline.Linetype = linetype;
            Active.UsingTransaction(tr => CommandUtilites.AddEntityToModelSpace(polyline, tr));
            return polyline.Handle.ToString();
        }

        /// <summary>The library item as the sign picker lists it.</summary>
        internal static SignItems.SignItem Item(Constants.SignCategoryName category, string name) =>
            SignItems.GetSignCategories(new List<Constants.SignCategoryName> { category })
                .SelectMany(c => c.Items).Single(i => i.Name == name);
    }
}
