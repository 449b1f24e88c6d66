/*
 * Runs each job of the plug-in end to end. The constructor loads the plug-in and opens a new
 * drawing. A test adds any source geometry through the Cad helpers, then drives a command with
 * Cad.Run, or calls placing code inside Cad.InCommand, giving the prompt answers as one
 * newline-separated string that is used in order. Results are read back from model space, from a
 * layout's table or from the written CSV, and checked against Settings.Default and the identifier
 * constants the commands tag entities with.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadDash.Licensing;
using CadDash.Properties;
using Xunit;
using static CadDash.Constants;

namespace CadDash.Tests
{
    /// <summary>One test a job, each run through the plug-in's own command or placing code.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with the plug-in loaded
        /// and an empty drawing, whatever the test before it added.
        /// </summary>
        public JobTests()
        {
            Cad.Load();
            Cad.NewDrawing();
        }

        [Fact]
        public void PluginLoadPointsSettingsAtTheBundleAndStartsTheTrial()
        {
            // Load is called a second time here only to capture its printed output; the
            // constructor has already loaded the plug-in once.
            string output = Cad.Load();

            // All three library paths sit under the EESTI folder of the bundle, and other tests
            // read their files through these settings.
            Assert.Equal(Path.Combine(Cad.BundleFolder, "EESTI"), Settings.Default.StreetSignFilePath);
            Assert.Equal(Path.Combine(Cad.BundleFolder, "EESTI", "jooned.lin"), Settings.Default.LineTypeFilePath);
            Assert.Equal(Path.Combine(Cad.BundleFolder, "EESTI", "jooned_paksused.txt"), Settings.Default.LineWidthFilePath);
            // A fresh trial reports 14 days left, and RequireUsable lets the drawing commands run.
            Assert.Equal(LicenseStatus.TrialActive, LicenseGateway.CurrentStatus);
            Assert.Contains("CadDash trial: 14 day(s) remaining", output);
            Assert.True(CommandUtilites.RequireUsable(Active.Editor));
        }

        [Fact]
        public void HatchFromPolylineClosesTheStripAroundAnOpenPolylineAndFillsIt()
        {
            // The first argument names the polyline's linetype (null for none), followed by x,y
            // pairs: an open L from (0,0) over (10,0) to (10,10), 20 long.
            string handle = Cad.AddPolyline(null, 0, 0, 10, 0, 10, 10);

            // The answers are the polyline's handle, a strip width of 2 and Yes to the last
            // prompt.
            Cad.Run(handle + "\n2\nYes\n", HatchCommands.HatchFromPolyline);

            Hatch hatch = Assert.Single(Cad.ModelSpace<Hatch>());
            Assert.Equal("SOLID", hatch.PatternName);
            Assert.Equal(1, hatch.NumberOfLoops);
            // The strip's outline is told apart from the picked polyline by its handle.
            Polyline boundary = Assert.Single(Cad.ModelSpace<Polyline>(), p => p.Handle.ToString() != handle);
            Assert.True(boundary.Closed);
            // The strip's outline: 11 + 11 + 2 + 9 + 9 + 2.
            Assert.Equal(44, boundary.Length, 6);
        }

        [Fact]
        public void AnnotatePolylineLabelsEveryThirtyMetresWithTheLinetypeNumber()
        {
            // A 95-long polyline along +X with a linetype whose name starts with the number 921.
            string handle = Cad.AddPolyline("921_Pidevjoon", 0, 0, 95, 0);

            // No declines own settings, so the default interval of 30 and offset of 0.5 apply.
            Cad.Run(handle + "\nNo\n", RoadMarkingCommands.AnnotatePolyline);

            var texts = Cad.ModelSpace<DBText>();
            // Labels come at 30, 60 and 90; the next one, at 120, would lie past the 95-long end.
            // Each label is the part of the linetype name before the underscore.
            Assert.Equal(new[] { "921", "921", "921" }, texts.Select(t => t.TextString));
            Assert.Equal(new[] { 30.0, 60.0, 90.0 }, texts.Select(t => t.Position.X));
            // Travelling towards +X, the right-hand side is -Y, hence the offset of -0.5.
            Assert.All(texts, t => Assert.Equal(-0.5, t.Position.Y, 9));
            Assert.All(texts, t => Assert.Equal(0, t.Rotation, 9));
        }

        [Fact]
        public void InsertSignPostPlacesATaggedPostOnThePostLayer()
        {
            // The angle is typed in degrees: 90 is π/2, and the jig's extra quarter turn gives π.
            Cad.Run("5,5\n90\n", SignCommands.InsertSignPost);

            BlockReference post = Assert.Single(Cad.ModelSpace<BlockReference>());
            Assert.Equal("Liiklusmärgi post", post.Name);
            Assert.Equal(new Point3d(5, 5, 0), post.Position);
            // The jig adds a quarter turn to the picked angle.
            Assert.Equal(Math.PI, post.Rotation, 9);
            Assert.Equal(Settings.Default.SignpostLayer, post.Layer);
            // TypeTag reads back the type identifier the command stores on the post.
            Assert.Equal(SignpostIdentifier, Cad.TypeTag(post));
        }

        [Fact]
        public void SignConnectionLineDrawsATaggedLine()
        {
            // Two picked points become the start and end of one line, with no further prompts.
            Cad.Run("1,2\n4,6\n", SignCommands.SignConnectionLine);

            Line line = Assert.Single(Cad.ModelSpace<Line>());
            Assert.Equal(new Point3d(1, 2, 0), line.StartPoint);
            Assert.Equal(new Point3d(4, 6, 0), line.EndPoint);
            Assert.Equal(Settings.Default.SignpostLayer, line.Layer);
            Assert.Equal(ConnectionLineIdentifier, Cad.TypeTag(line));
        }

        [Fact]
        public void SignReportListsEachSignAtItsStackBaseInACsvAndALayoutTable()
        {
            // The same sign item is used three times: hung on a post, stacked on top of that sign,
            // and placed on its own.
            SignItems.SignItem curve = Cad.Item(SignCategoryName.Signs, "111 Ohtlik kurv paremale");
            BlockReference hung = null;
            // The post is placed at 0,0 with rotation 0, then the sign is hung at 0,3 on that
            // post.
            Cad.InCommand("0,0\n0\n0,3\n", tr =>
            {
                BlockReference post = SignCommandUtilites.PlaceSignPostUsingJig(new Scale3d(1), tr);
                hung = SignCommandUtilites.AddSignToPostUsingJig(new Scale3d(1), curve, post, tr);
            });
            Point3d top = Point3d.Origin;
            // GetSignTopPoint gives the point where the next sign in the stack goes; it needs no
            // input.
            Cad.InCommand("", tr => SignCommandUtilites.GetSignTopPoint(hung, tr, out top));
            // The second sign is placed exactly at that top point, so it joins the same stack.
            Cad.InCommand($"{top.X},{top.Y}\n0\n", tr => SignCommandUtilites.PlaceSignUsingJig(new Scale3d(1), curve, tr));
            // This sign stands alone at 20,10.
            Cad.InCommand("20,10\n0\n", tr => SignCommandUtilites.PlaceSignUsingJig(new Scale3d(1), curve, tr));
            // An entity without extents (empty text) in the same space is passed over.
            Cad.InCommand("", tr => CommandUtilites.AddEntityToModelSpace(new DBText(), tr));
            // The desktop folder is made to exist before the report runs; CreateDirectory does
            // nothing if it is already there.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(desktop);

            string output = Cad.Run("", SignCommands.GenerateSignReport);

            // The CSV path is whatever follows "Sign data exported to " in the output; if that
            // text is missing, index 1 throws and the test fails here.
            string csvPath = output.Split(new[] { "Sign data exported to " }, StringSplitOptions.None)[1].Trim();
            string[] csv = File.ReadAllLines(csvPath);
            // The file is deleted before the assertions, so a failing check leaves no CSV behind.
            File.Delete(csvPath);
            // Both stacked signs are listed at their stack base, the post at 0,0. The free sign
            // placed at 20,10 shows as "10.000, 20.000", so the report writes Y before X.
            Assert.Equal(new[]
            {
                "Name,Coordinates",
                "\"111 Ohtlik kurv paremale\",\"0.000, 0.000\"",
                "\"111 Ohtlik kurv paremale\",\"0.000, 0.000\"",
                "\"111 Ohtlik kurv paremale\",\"10.000, 20.000\"",
            }, csv);
            ObjectId layoutId = LayoutManager.Current.GetLayoutId("Sign Report");
            Table table = null;
            // The table is looked for in the block table record of the "Sign Report" layout, not
            // in model space.
            Cad.InCommand("", tr => table = Assert.Single(Cad.Space<Table>(((Layout)tr.GetObject(layoutId, OpenMode.ForRead)).BlockTableRecordId)));
            // 5 rows: the title row, one more row, then the three signs, with the free sign last
            // at row 4.
            Assert.Equal(5, table.Rows.Count);
            Assert.Equal("Traffic Signs", table.Cells[0, 0].TextString);
            Assert.Equal("10.000, 20.000", table.Cells[4, 1].TextString);
        }

        [Fact]
        public void PlacingCodePastTheSignPickerTagsEachKindOfItem()
        {
            BlockReference element = null, markerPost = null;
            Entity text = null;
            // Each placing call takes one point from the input, and none of them asks for a
            // rotation.
            Cad.InCommand("1,1\n2,2\n3,3\n", tr =>
            {
                element = SignCommandUtilites.PlaceSignElementUsingJig(new Scale3d(1), Cad.Item(SignCategoryName.Sign_Elements, "841 Lisatahvel"), tr);
                markerPost = SignCommandUtilites.PlaceMarkerPostUsingJig(new Scale3d(1), Cad.Item(SignCategoryName.Marker_Posts, "Teetähis"), tr);
                text = SignCommandUtilites.PlaceTextElementUsingJig(new Scale3d(1), Cad.Item(SignCategoryName.Sign_Elements_Text, "Tekst 1"), tr);
            });

            Assert.Equal(new Point3d(1, 1, 0), element.Position);
            Assert.Equal(SignElementIdentifier, Cad.TypeTag(element));
            Assert.Equal(new Point3d(2, 2, 0), markerPost.Position);
            Assert.Equal(MarkerPostIdentifier, Cad.TypeTag(markerPost));
            // The text block is exploded: its text stays, tagged, and the block goes.
            Assert.IsType<DBText>(text);
            Assert.Equal(SignElementIdentifier, Cad.TypeTag(text));
            // Only the element and the marker post remain as block references; the text's block
            // reference is gone.
            Assert.Equal(2, Cad.ModelSpace<BlockReference>().Count);
            Assert.All(new Entity[] { element, markerPost, text }, e => Assert.Equal(Settings.Default.SignLayer, e.Layer));
        }

        [Fact]
        public void RoadMarkingLinetypesAndWidthsLoadFromTheLibraryFiles()
        {
            // LoadLinetypes runs inside Cad.Run so that it runs the way a command does, with its
            // output captured.
            Cad.Run("", () => RoadMarkingCommands.LoadLinetypes(Settings.Default.LineTypeFilePath));
            // LoadLineWidths maps linetype names to the widths read from the width file.
            var widths = RoadMarkingCommands.LoadLineWidths(Settings.Default.LineWidthFilePath);

            using (Transaction tr = Active.Database.TransactionManager.StartTransaction())
            {
                var linetypes = (LinetypeTable)tr.GetObject(Active.Database.LinetypeTableId, OpenMode.ForRead);
                Assert.True(linetypes.Has("921_Pidevjoon") && linetypes.Has("922A_Katkendjoon") && linetypes.Has("Abijoon"));
            }
            // 921_Pidevjoon is 0.15 wide. The offset check below then traces as -0.05 - 0.15/2 -
            // w/2 = -0.175, which makes 922A_Katkendjoon's width w = 0.10.
            Assert.Equal(0.15, widths["921_Pidevjoon"]);
            // Abijoon is a loaded linetype but has no width entry.
            Assert.False(widths.ContainsKey("Abijoon"));
            // The file's dotted widths read the same where the culture has a decimal comma and a dot between thousands.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE reads "0.15" with a comma decimal separator; the finally block puts the
            // thread's culture back so later tests on this thread do not inherit it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(0.15, RoadMarkingCommands.LoadLineWidths(Settings.Default.LineWidthFilePath)["921_Pidevjoon"]); }
            finally { CultureInfo.CurrentCulture = culture; }
            // Half of both widths is added on the side of the offset.
            Assert.Equal(-0.175, RoadMarkingCommands.CalculateAdjustedLineOffset("921_Pidevjoon", "922A_Katkendjoon", -0.05), 9);
        }
    }
}
