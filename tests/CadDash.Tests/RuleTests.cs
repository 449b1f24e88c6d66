/*
 * Covers the rules and branches behind the jobs: a cancelled step rolling a command back, the unit
 * scale table, a ring hatch from a closed polyline, label text, rotation and side for annotations,
 * own annotation settings and their too-short case, a report with no signs, editable locked signs
 * imported through a temporary copy, the scanning and filtering of the sign library, and the
 * star-line format of the linetype and width files. Tests that point Settings.Default at other
 * files, or create files, undo this in finally blocks.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests()
        {
            Cad.Load();
            Cad.NewDrawing();
        }

        [Fact]
        public void AnAbortedStepRollsTheWholeCommandBack()
        {
            // The post is already in model space when its rotation is cancelled.
            string output = Cad.Run("5,5\ncancel\n", SignCommands.InsertSignPost);

            // Cancelling the rotation prompt ends the command with this message.
            Assert.Contains("Aborted: Couldn't set sign post rotation", output);
            // Model space is empty, so the post added before the rotation prompt was rolled back
            // with the rest of the command.
            Assert.Empty(Cad.ModelSpace<Entity>());
        }

        /// <summary>
        /// INSUNITS code 6 (metres) to code 4 (millimetres) gives 1000. The same unit, code 0
        /// (unitless) and code 21 all give 1, because InsUnitsScale converts only the codes it
        /// knows.
        /// </summary>
        [Theory]
        [InlineData(6, 4, 1000.0)]
        [InlineData(4, 4, 1.0)]
        [InlineData(0, 4, 1.0)]
        [InlineData(4, 21, 1.0)]
        public void InsUnitsScaleConvertsKnownCodesOnly(int source, int target, double expected)
        {
            Assert.Equal(expected, InsUnitsScale.Get(source, target), 9);
        }

        [Fact]
        public void HatchFromPolylineOnAClosedPolylineFillsTheRingAndCanDropTheSource()
        {
            // AddPolyline makes an open polyline, so the square is closed in a separate step.
            string handle = Cad.AddPolyline(null, 0, 0, 10, 0, 10, 10, 0, 10);
            // The handle is a hexadecimal string, parsed to a Handle to find the polyline's
            // ObjectId.
            Cad.InCommand("", tr => ((Polyline)tr.GetObject(Active.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForWrite)).Closed = true);

            // Width 2 puts each edge of the ring 1 from the square; No drops the source polyline.
            Cad.Run(handle + "\n2\nNo\n", HatchCommands.HatchFromPolyline);

            // A closed source gives a ring: one outer loop and one inner loop.
            Assert.Equal(2, Assert.Single(Cad.ModelSpace<Hatch>()).NumberOfLoops);
            // The outer square is 12 x 12 (perimeter 48) and the inner one 8 x 8 (perimeter 32);
            // the source, 40 long, is gone. Rounding to 6 places absorbs floating error.
            Assert.Equal(new[] { 48.0, 32.0 }, Cad.ModelSpace<Polyline>().Select(p => Math.Round(p.Length, 6)).OrderByDescending(l => l));
        }

        [Fact]
        public void HatchFromPolylineCancelledAtTheWidthAddsNothing()
        {
            // Cancelling at the width prompt, the second answer, ends the command.
            string handle = Cad.AddPolyline(null, 0, 0, 10, 0);

            string output = Cad.Run(handle + "\ncancel\n", HatchCommands.HatchFromPolyline);

            Assert.Contains("Operation canceled or invalid offset distance.", output);
            // Only the source polyline is left.
            Assert.Single(Cad.ModelSpace<Entity>());
        }

        /// <summary>
        /// "12" and "7A" are the parts before the underscore. "Solid_Line" has no number in front,
        /// so the command asks for a label, and the typed "Own" is used.
        /// </summary>
        [Theory]
        [InlineData("12_Dash", "", "12")]
        [InlineData("7A_Solid", "", "7A")]
        [InlineData("Solid_Line", "Own\n", "Own")]
        public void AnnotateLabelIsTheLinetypeNumberOrTheTypedText(string linetype, string typed, string label)
        {
            // At 40 long with the default interval of 30, exactly one label is placed.
            string handle = Cad.AddPolyline(linetype, 0, 0, 40, 0);

            Cad.Run(handle + "\nNo\n" + typed, RoadMarkingCommands.AnnotatePolyline);

            Assert.Equal(label, Assert.Single(Cad.ModelSpace<DBText>()).TextString);
        }

        [Fact]
        public void AnnotateTurnsUpsideDownTextButKeepsTheSideOfTravel()
        {
            // Drawn from 40,0 to 0,0, so travel is towards -X.
            string handle = Cad.AddPolyline("921_Pidevjoon", 40, 0, 0, 0);

            Cad.Run(handle + "\nNo\n", RoadMarkingCommands.AnnotatePolyline);

            DBText text = Assert.Single(Cad.ModelSpace<DBText>());
            // Text along travel would be at π and upside down; it is turned by a half turn to 2π.
            Assert.Equal(2 * Math.PI, text.Rotation, 9);
            // Right of travel towards -X is +Y.
            Assert.Equal(new Point3d(10, 0.5, 0), text.Position);
        }

        [Fact]
        public void AnnotateWithOwnSettingsUsesThemAndRefusesAPolylineShorterThanTheInterval()
        {
            // The answers after Yes are Km, an interval of 20, a height of 1, an offset of 2 and
            // the Left side.
            string handle = Cad.AddPolyline(null, 0, 0, 50, 0);
            Cad.Run(handle + "\nYes\nKm\n20\n1\n2\nLeft\n", RoadMarkingCommands.AnnotatePolyline);
            string shortHandle = Cad.AddPolyline(null, 0, 10, 15, 10);

            // This polyline is only 15 long, shorter than the interval of 20, so the command
            // aborts.
            string output = Cad.Run(shortHandle + "\nYes\nKm\n20\n1\n2\nLeft\n", RoadMarkingCommands.AnnotatePolyline);

            var texts = Cad.ModelSpace<DBText>();
            // Labels at 20 and 40 along the 50-long line, 2 to the left of travel towards +X,
            // which is +Y. The short polyline adds none.
            Assert.Equal(new[] { new Point3d(20, 2, 0), new Point3d(40, 2, 0) }, texts.Select(t => t.Position));
            Assert.All(texts, t => Assert.Equal(1, t.Height));
            Assert.Contains("Aborted: The polyline is too short", output);
        }

        [Fact]
        public void SignReportWithoutSignsSaysSoAndAddsNoLayout()
        {
            // The drawing holds a polyline but no sign.
            Cad.AddPolyline(null, 0, 0, 1, 0);

            string output = Cad.Run("", SignCommands.GenerateSignReport);

            Assert.Contains("No signs found.", output);
            // No "Sign Report" layout is made, so the id looked up is not valid.
            Assert.False(LayoutManager.Current.GetLayoutId("Sign Report").IsValid);
        }

        [Fact]
        public void EditableLockedSignIsImportedFromATemporaryCopyUnderABlockOfItsOwn()
        {
            SignItems.SignItem item = Cad.Item(SignCategoryName.Signs_Editable, "611 Suunaviit");
            // The editable sign exists only as its .locked file.
            Assert.False(File.Exists(item.FilePath));
            BlockReference sign = null;

            // One point and a rotation of 0 place the sign.
            Cad.InCommand("2,2\n0\n", tr => sign = SignCommandUtilites.PlaceSignUsingJig(new Scale3d(1), item, tr));

            // The imported block takes the item's name plus "_" and 32 hex digits, so each
            // placement gets a block of its own.
            Assert.Matches("^611 Suunaviit_[0-9a-f]{32}$", sign.Name);
            Assert.Equal(SignIdentifier, Cad.TypeTag(sign));
            // For the plain path, a temporary copy of the .locked file is returned, and the test
            // deletes it afterwards.
            string importable = DwgAssetGate.GetImportablePath(item.FilePath, out bool isTemp);
            Assert.True(isTemp);
            Assert.Equal(File.ReadAllText(item.FilePath + ".locked"), File.ReadAllText(importable));
            File.Delete(importable);
            // A path that already ends in .locked is returned as it is, with no copy made.
            Assert.Equal(item.FilePath + ".locked", DwgAssetGate.GetImportablePath(item.FilePath + ".locked", out isTemp));
            Assert.False(isTemp);
        }

        [Fact]
        public void SignLibraryMergesLockedCopiesAndGroupsAndAppliesBothFilters()
        {
            // The library tree is built in a temporary folder that a new GUID makes unique.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The tree holds: a sign in Signs with both a plain and a .locked copy, one that is
            // only locked, a text file, an editable sign in the same group, a marker post in
            // another group, a folder named Unknown, and an image folder.
            foreach (string file in new[] { "Signs/Group/A.dwg", "Signs/Group/A.dwg.locked", "Signs/Group/B.dwg.locked", "Signs/Group/notes.txt",
                "Signs_Editable/Group/C.dwg", "Marker_Posts/Other/D.dwg", "Unknown/Group/E.dwg", "_Images/A.png" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                File.WriteAllText(Path.Combine(root, file), "");
            }
            string library = Settings.Default.StreetSignFilePath;
            Settings.Default.StreetSignFilePath = root;
            try
            {
                var all = SignItems.GetSignCategories();
                var signsOnly = SignItems.GetSignCategories(new List<SignCategoryName> { SignCategoryName.Signs, SignCategoryName.Marker_Posts },
                    new List<SignCategoryName> { SignCategoryName.Marker_Posts });

                // Groups are named after the subfolders. "Group" gathers items from Signs and
                // Signs_Editable. Nothing comes from the Unknown folder.
                Assert.Equal(new[] { "Group", "Other" }, all.Select(c => c.Name));
                // A's plain and locked copies merge into one item, and notes.txt is not an item.
                Assert.Equal(new[] { "A", "B", "C" }, all[0].Items.Select(i => i.Name).OrderBy(n => n));
                SignItems.SignItem b = all[0].Items.Single(i => i.Name == "B");
                // An item with only a locked copy still gets the plain .dwg path.
                Assert.Equal(Path.Combine(root, "Signs", "Group", "B.dwg"), b.FilePath);
                // The image is found by item name in _Images.
                Assert.Equal(Path.Combine(root, "_Images", "A.png"), all[0].Items.Single(i => i.Name == "A").ImagePath);
                Assert.Equal(SignCategoryName.Signs_Editable, all[0].Items.Single(i => i.Name == "C").Category);
                // The first list lets in Signs and Marker_Posts, and the second takes Marker_Posts
                // out again, which leaves only A and B.
                Assert.Equal(new[] { "A", "B" }, Assert.Single(signsOnly).Items.Select(i => i.Name).OrderBy(n => n));

                Settings.Default.StreetSignFilePath = Path.Combine(root, "missing");
                // A missing root prints a message and yields no categories.
                Assert.Contains("Root folder does not exist", Cad.Run("", () => Assert.Empty(SignItems.GetSignCategories())));
            }
            finally
            {
                Settings.Default.StreetSignFilePath = library;
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void LinetypeAndWidthFilesAreReadFromTheirStarLines()
        {
            string file = Path.GetTempFileName();
            // Lines starting with a star name an item up to the comma, trimmed; other lines and a
            // star line with no name are passed over.
            File.WriteAllLines(file, new[] { "*ABC,first", "A,1,-1", "*,no name", "*DEF ,0.2", "*GHI,wide", "*ABC,0.3" });
            try
            {
                // Items keep file order and duplicates, so ABC appears twice.
                Assert.Equal(new[] { "ABC", "DEF", "GHI", "ABC" }, RoadLineItems.GetRoadLineItems(file).Select(i => i.Name));
                var widths = RoadMarkingCommands.LoadLineWidths(file);
                // Only numeric values become widths: ABC keeps the 0.3 of its second line, and
                // GHI's "wide" gives no entry.
                Assert.Equal(new Dictionary<string, double> { ["ABC"] = 0.3, ["DEF"] = 0.2 }, widths);
            }
            finally
            {
                File.Delete(file);
            }
            // The file has been deleted by now, so the line type message is printed and the list
            // is empty.
            Assert.Contains("Line type file not found", Cad.Run("", () => Assert.Empty(RoadLineItems.GetRoadLineItems(file))));
        }

        [Fact]
        public void AdjustedOffsetAddsHalfTheKnownWidthsOnlyWhenThereAreAny()
        {
            // 0.05 + 0.15/2 = 0.125; Abijoon has no width and adds nothing.
            Assert.Equal(0.125, RoadMarkingCommands.CalculateAdjustedLineOffset("921_Pidevjoon", "Abijoon", 0.05), 9);
            // With no known width on either side, the offset comes back unchanged.
            Assert.Equal(0.05, RoadMarkingCommands.CalculateAdjustedLineOffset("Abijoon", "Continuous", 0.05), 9);
            // An offset of 0 stays 0, even though both widths are known.
            Assert.Equal(0, RoadMarkingCommands.CalculateAdjustedLineOffset("921_Pidevjoon", "922A_Katkendjoon", 0));
        }
    }
}
