/*
 * Provides AutoCAD commands that place sign-related blocks, join them with connection lines and
 * report every tagged sign in model space. Most placement commands check that the editor is usable
 * and ask the user to pick a SignItem from a catalogue filtered by category. They then do their
 * drawing work inside a lambda passed to Active.UsingLockedTransaction, mostly through jig helpers
 * in SignCommandUtilites. Placed signs are marked with an Xrecord under TypeIdentifierKey.
 * GenerateSignReport finds signs by that marker, collects their data into SignReportData, and
 * passes it first to the CSV writer and then to the layout builder, which opens its own
 * transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static CadDash.CustomJig;
using static CadDash.SignItems;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static CadDash.Constants;

namespace CadDash
{
    // This class is instantiated by AutoCAD for each document when
    // a command is called by the user the first time in the context
    // of a given document. In other words, non static data in this class
    // is implicitly per-document!
    public class SignCommands
    {

        // The CommandMethod attribute can be applied to any public  member
        // function of any public class.
        // The function should take no arguments and return nothing.
        // If the method is an intance member then the enclosing class is
        // intantiated for each document. If the member is a static member then
        // the enclosing class is NOT intantiated.
        //
        // NOTE: CommandMethod has overloads where you can provide helpid and
        // context menu.
        // Use the CD_ prefix to avoid conflicting with another application.
        [CommandMethod("CD_SignPostAndSign")]
        public static void InsertPostAndSign()
        {
            // Each command returns at once, without prompting, when RequireUsable reports false.
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            // Only full signs, fixed or editable, are offered here; GetSelectedSignItem returns
            // null when nothing is chosen, which is handled just below.
            List<SignCategoryName> categoriesFilter = new List<SignCategoryName> { SignCategoryName.Signs, SignCategoryName.Signs_Editable };
            SignItem signItem = SignCommandUtilites.GetSelectedSignItem(categoriesFilter);

            if (signItem == null)
            {
                Active.WriteMessage("\nNo sign selected.");
                return;
            }

            // The post is placed before the sign because AddSignToPostUsingJig takes the new post
            // reference as its anchor; both jigs share this one transaction.
            Active.UsingLockedTransaction(transaction =>
            {

                // Posts and signs are scaled by separate settings, PostScale and SignScale.
                BlockReference signPost = SignCommandUtilites.PlaceSignPostUsingJig(new Scale3d(Properties.Settings.Default.PostScale), transaction);
                SignCommandUtilites.AddSignToPostUsingJig(new Scale3d(Properties.Settings.Default.SignScale), signItem, signPost, transaction);
            });
        }

        [CommandMethod("CD_InsertSign")]
        public static void InsertSign()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            List<SignCategoryName> categoriesFilter = new List<SignCategoryName> { SignCategoryName.Signs, SignCategoryName.Signs_Editable };
            SignItem signItem = SignCommandUtilites.GetSelectedSignItem(categoriesFilter);

            if (signItem == null)
            {
                Active.WriteMessage("\nNo sign selected.");
                return;
            }

            Active.UsingLockedTransaction(transaction =>
            {
                SignCommandUtilites.PlaceSignUsingJig(new Scale3d(Properties.Settings.Default.SignScale), signItem, transaction);
            });
        }

        [CommandMethod("CD_InsertSignElement")]
        public static void InsertSignElement()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            // Three element categories are offered; text elements are placed by a different jig
            // from plain and editable elements below.
            List<SignCategoryName> categoriesFilter = new List<SignCategoryName> { SignCategoryName.Sign_Elements, SignCategoryName.Sign_Elements_Editable, SignCategoryName.Sign_Elements_Text };
            SignItem signItem = SignCommandUtilites.GetSelectedSignItem(categoriesFilter);

            if (signItem == null)
            {
                Active.WriteMessage("\nNo sign element selected.");
                return;
            }

            Active.UsingLockedTransaction(transaction =>
            {
                // Any category outside these two branches places nothing, but the filter above
                // only offers the three handled categories.
                if (signItem.Category == SignCategoryName.Sign_Elements_Text)
                {
                    SignCommandUtilites.PlaceTextElementUsingJig(new Scale3d(Properties.Settings.Default.SignScale), signItem, transaction);
                }
                else if (signItem.Category == SignCategoryName.Sign_Elements || signItem.Category == SignCategoryName.Sign_Elements_Editable)
                {
                    SignCommandUtilites.PlaceSignElementUsingJig(new Scale3d(Properties.Settings.Default.SignScale), signItem, transaction);
                }
            });
        }

        [CommandMethod("CD_InsertMarkerPost")]
        public static void InsertMarkerPost()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            List<SignCategoryName> categoriesFilter = new List<SignCategoryName> { SignCategoryName.Marker_Posts, SignCategoryName.Marker_Posts_Editable };
            SignItem signItem = SignCommandUtilites.GetSelectedSignItem(categoriesFilter);

            if (signItem == null)
            {
                Active.WriteMessage("\nNo marker post selected.");
                return;
            }

            Active.UsingLockedTransaction(transaction =>
            {
                // Marker posts are scaled with SignScale, not PostScale.
                SignCommandUtilites.PlaceMarkerPostUsingJig(new Scale3d(Properties.Settings.Default.SignScale), signItem, transaction);
            });
        }

        [CommandMethod("CD_InsertSignPost")]
        public static void InsertSignPost()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            Active.UsingLockedTransaction(transaction =>
            {
                // A bare post needs no catalogue pick, so this command skips GetSelectedSignItem
                // entirely.
                SignCommandUtilites.PlaceSignPostUsingJig(new Scale3d(Properties.Settings.Default.PostScale), transaction);
            });
        }

        [CommandMethod("CD_AddSign")]
        public static void AddSign()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            // run AddSign function.
            RunAddSign(new List<SignCategoryName> { SignCategoryName.Signs, SignCategoryName.Signs_Editable });
        }

        /// <summary>
        /// Stacks a catalogue sign onto an existing post or sign that the user picks first. Both
        /// filters default to null and are passed unchanged to GetSelectedSignItem.
        /// </summary>
        private static void RunAddSign(List<SignCategoryName> categoriesFilter = null, List<SignCategoryName> excludingCategoriesFilter = null)
        {
            PromptSelectionOptions promptOptions = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect a sign or post to add a sign to:",
                AllowDuplicates = false,
                SingleOnly = true
            };

            // The DXF start code "INSERT" limits the selection to block references, so the object
            // opened later can be read as a BlockReference.
            SelectionFilter dxfInsertFilter = new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") });
            PromptSelectionResult selResult = Active.Editor.GetSelection(promptOptions, dxfInsertFilter);
            // Anything other than exactly one selected object, including a cancelled prompt, ends
            // the command before the catalogue is shown.
            if (selResult.Status != PromptStatus.OK || selResult.Value.Count != 1)
            {
                Active.Editor.WriteMessage("\nNo valid sign or post selected.");
                return;
            }

            SignItem signItem = SignCommandUtilites.GetSelectedSignItem(categoriesFilter, excludingCategoriesFilter);
            if (signItem == null)
            {
                Active.WriteMessage("\nNo sign or post Selected.");
                return;
            }


            Active.UsingLockedTransaction(transaction =>
            {
                ObjectId id = selResult.Value[0].ObjectId;
                BlockReference otherSignBlock = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;

                // When the picked block is a post, the sign is attached through the jig so the
                // user positions it; any other block is treated as a sign and the new one is
                // stacked on it directly, without a jig.
                if (CommandUtilites.GetXrecord(otherSignBlock, Constants.TypeIdentifierKey, transaction) == Constants.SignpostIdentifier)
                {
                    SignCommandUtilites.AddSignToPostUsingJig(new Scale3d(Properties.Settings.Default.SignScale), signItem, otherSignBlock, transaction);
                    return;
                }

                // The out point becomes the new sign's insertion point; when it is missing, the
                // exception ends the lambda before anything is created.
                if (!SignCommandUtilites.GetSignTopPoint(otherSignBlock, transaction, out Point3d existingSignStackTopPoint))
                {
                    throw new TransactionAbortedException("No 'TOP' attribute tag on sign");
                }

                string blockName = signItem.Name;

                // For editable categories the name gets a 32-hex-digit GUID suffix (format "N" has
                // no hyphens), so each editable insert asks ImportScaledBlock for a distinct block
                // name instead of sharing signItem.Name.
                if(Constants.SignCategories[signItem.Category].Editable)
                {
                    blockName = $"{signItem.Name}_{Guid.NewGuid():N}";
                }

                BlockReference br = CommandUtilites.ImportScaledBlock(new Scale3d(Properties.Settings.Default.SignScale), signItem.FilePath, blockName);
                // Copying the rotation keeps the stacked sign aligned with the one beneath it.
                br.Rotation = otherSignBlock.Rotation;
                br.Position = existingSignStackTopPoint;

                CommandUtilites.PutOnLayer(br, Properties.Settings.Default.SignLayer, transaction);

                CommandUtilites.AddEntityToCurrentSpace(br, transaction);
                // This SignIdentifier tag is what GenerateSignReport searches for, and it lets the
                // new sign serve as a stacking target in a later AddSign.
                CommandUtilites.AddXrecord(br, Constants.TypeIdentifierKey, Constants.SignIdentifier, transaction);
            });
        }


        [CommandMethod("CD_SignConnectionLine")]
        public static void SignConnectionLine()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            // The picked point is in UCS coordinates; it is converted to world coordinates with
            // the current UCS matrix before becoming the line start.
            PromptPointResult ppr = Active.Editor.GetPoint("\nSpecify line start point: ");
            if (ppr.Status != PromptStatus.OK) return;

            Active.UsingLockedTransaction(transaction =>
            {
                Matrix3d ucs = Active.Editor.CurrentUserCoordinateSystem;
                using Line line = new Line();
                line.StartPoint = ppr.Value.TransformBy(ucs);

                LineJig lineJig = new LineJig(line);

                // Cancelling the drag throws, so no connection line is created.
                if (Active.Editor.Drag(lineJig).Status != PromptStatus.OK)
                {
                    throw new TransactionAbortedException();
                }

                SignCommandUtilites.CreateSignConnectionLine(line.StartPoint, line.EndPoint, transaction);
            });

        }


        /// <summary>
        /// Holds three parallel lists in which index i of each refers to the same sign. They are
        /// filled together in GenerateSignReport, and both report writers rely on the indices
        /// matching.
        /// </summary>
        public class SignReportData
        {
            // Class to hold sign report data

            public List<string> SignNames { get; set; }
            public List<string> SignCoordinates { get; set; }
            public List<ObjectId> SignBlocks { get; set; }

            public SignReportData()
            {
                SignNames = new List<string>();
                SignCoordinates = new List<string>();
                SignBlocks = new List<ObjectId>();
            }
        }

        [CommandMethod("CD_GenerateSignReport")]
        public static void GenerateSignReport()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;

            SignReportData reportData = new SignReportData();

            Active.UsingLockedTransaction(transaction =>
            {
                // Get the BlockTable for the document
                BlockTable blockTable = transaction.GetObject(Active.Database.BlockTableId, OpenMode.ForRead) as BlockTable;

                // Iterate through all objects in the ModelSpace
                foreach (ObjectId objId in transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord)
                {
                    // Checking the DXF name on the ObjectId skips non-block entities without
                    // opening them.
                    if (objId.ObjectClass.DxfName != "INSERT") continue;

                    BlockReference blockInsert = transaction.GetObject(objId, OpenMode.ForRead) as BlockReference;

                    // ignore block if is not a sign
                    string xrecordValue = null;
                    // Blocks for which GetXrecord throws, such as blocks lacking the entry, are
                    // skipped rather than aborting the whole report.
                    try
                    {
                        xrecordValue = CommandUtilites.GetXrecord(blockInsert, Constants.TypeIdentifierKey, transaction);
                    }
                    catch
                    {
                        // The block does not have the expected Xrecord. Ignore it.
                        continue;
                    }

                    if (xrecordValue != Constants.SignIdentifier) continue;

                    // The reported location comes from GetSignStackBasePoint, not from
                    // blockInsert.Position.
                    Point3d location = SignCommandUtilites.GetSignStackBasePoint(blockInsert, transaction, 0.001, null);

                    reportData.SignNames.Add(blockInsert.Name);
                    // Y comes first, then X, each with three decimals: a point (1200.5, 345.25) is
                    // written as "345.250, 1200.500".
                    reportData.SignCoordinates.Add($"{location.Y:F3}, {location.X:F3}");
                    reportData.SignBlocks.Add(blockInsert.ObjectId);
                }
            });

            // With no signs, neither a file nor a layout is produced.
            if (reportData.SignNames.Count == 0)
            {
                Active.Editor.WriteMessage("\nNo signs found.");
                return;
            }

            // Both outputs run after the scanning transaction has ended; the layout step reopens
            // the blocks through the ObjectIds stored in SignBlocks.
            CreateSignReportCSV(reportData);
            CreateSignReportLayout(reportData);
        }

        private static void CreateSignReportCSV(SignReportData reportData)
        {
            // Define the path to save the CSV file
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The timestamp has one-second resolution, and the writer is opened with append false,
            // so two reports started within the same second write to the same file and the later
            // one replaces the earlier.
            string filename = "signs_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
            string filePath = Path.Combine(path, filename);

            // Write the data to the CSV file
            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                // Write the header
                writer.WriteLine("Name,Coordinates");

                // Write each sign name and its corresponding coordinates
                for (int i = 0; i < reportData.SignNames.Count; i++)
                {
                    // Quoting each field keeps the comma inside the "Y, X" coordinate text in a
                    // single CSV column.
                    string signName = $"\"{reportData.SignNames[i]}\"";
                    string signCoordinate = $"\"{reportData.SignCoordinates[i]}\"";
                    writer.WriteLine($"{signName},{signCoordinate}");
                }
            }

            // Notify the user that the report has been generated
            Active.Editor.WriteMessage($"\nSign data exported to {filePath}");
        }


        /// <summary>
        /// Builds or reuses a paper-space layout named "Sign Report" and places one table on it,
        /// with a title row, a header row and one row per sign showing its name, coordinates and
        /// block.
        /// </summary>
        private static void CreateSignReportLayout(SignReportData reportData)
        {
            //create new layout or use existing if already exists
            string newLayoutName = "Sign Report";

            Active.UsingLockedTransaction(tr =>
            {
                LayoutManager layoutMgr = LayoutManager.Current;
                // GetLayoutId returns an invalid id when no layout has that name; otherwise the
                // existing layout is reused on later runs.
                ObjectId layoutId = layoutMgr.GetLayoutId(newLayoutName);

                // If the layout doesn't exist, create a new one
                if (!layoutId.IsValid) layoutId = layoutMgr.CreateLayout(newLayoutName);

                // Set the newly created layout as current
                layoutMgr.CurrentLayout = newLayoutName;

                // Get the layout's block table record (paper space)
                Layout layout = tr.GetObject(layoutId, OpenMode.ForWrite) as Layout;
                BlockTableRecord paperSpace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);

                // Delete all the viewports and tables already in the layout.
                foreach (ObjectId viewId in paperSpace.Cast<ObjectId>()
                    .Where((id) =>
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        return ent is Viewport || ent is Table;
                    })
                    .ToArray())
                {
                    (tr.GetObject(viewId, OpenMode.ForWrite) as Entity).Erase();
                }

                //Print area specs
                Point2d paperSize = layout.PlotPaperSize;

                // Handle zero-size defaults
                if ((paperSize.X <= 0) || (paperSize.Y <= 0))
                {
                    // When the layout reports no paper size, a 297 by 210 sheet is assumed.
                    paperSize = new Point2d(297, 210);
                }

                double paperHeight = paperSize.Y;
                double paperWidth = paperSize.X;

                // Set margins (example values in mm)
                double marginTop = 10;
                double marginBottom = 10;
                double marginRight = 10;
                double marginLeft = 10;

                // With the fallback sheet and 10 mm margins, the printable area is 190 high and
                // 277 wide.
                double printableHeight = paperHeight - marginTop - marginBottom;
                double printableWidth = paperWidth - marginRight - marginLeft;



                // Create and place a table


                // The rows and cols dynamically resize to
                // to fit the printable area.

                // Place it near top-left of the printable area
                Table table = new Table();
                table.SetDatabaseDefaults();
                // The table is anchored at the top-left of the printable area, at (10, 200) on the
                // fallback sheet.
                table.Position = new Point3d(marginLeft, paperHeight - marginTop, 0);

                // Row 0 holds the title, row 1 the column headers, and data starts at row 2, so 5
                // signs give 7 rows.
                int numRows = reportData.SignNames.Count + 2; // Account for headerrows
                int numCols = 3;
                table.SetSize(numRows, numCols);

                // We want to find the size of each row/col so that they fit the avilable space of the printable area.
                // However, we want to restrict the sizes to not go below some size.

                double minColWidth = 20;
                // On the fallback sheet each column is 277 / 3 ≈ 92.33 wide; the 20 minimum only
                // applies when the printable width is under 60.
                double colWidth = printableWidth / numCols;
                if (colWidth < minColWidth) colWidth = minColWidth;

                for (int col = 0; col < numCols; col++) table.Columns[col].Width = colWidth;


                double minRowHeight = 5;
                // With 5 signs each row is 190 / 7 ≈ 27.14 high; from 37 signs on (39 rows) the 5
                // minimum applies and the table runs past the bottom margin.
                double rowHeight = printableHeight / numRows;
                if (rowHeight < minRowHeight) rowHeight = minRowHeight;

                for (int row = 0; row < numRows; row++) table.Rows[row].Height = rowHeight;

                // Header row
                table.Cells[0, 0].TextString = "Traffic Signs";
                table.Cells[1, 0].TextString = "Name";
                table.Cells[1, 1].TextString = "Coordinates";
                table.Cells[1, 2].TextString = "Sign";

                for (int i = 0; i < reportData.SignNames.Count; i++)
                {
                    table.Cells[i + 2, 0].TextString = reportData.SignNames[i];
                }

                for (int i = 0; i < reportData.SignCoordinates.Count; i++)
                {
                    table.Cells[i + 2, 1].TextString = reportData.SignCoordinates[i];
                }


                for (int i = 0; i < reportData.SignBlocks.Count; i++)
                {
                    Cell c = table.Cells[i + 2, 2];

                    // Get source blockTable
                    BlockReference blockRef = (BlockReference)tr.GetObject(reportData.SignBlocks[i], OpenMode.ForRead);
                    BlockTableRecord blockDef = (BlockTableRecord)tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead);

                    // The cell shows the sign's own block definition, with its content auto-scaled
                    // to fit the cell.
                    c.BlockTableRecordId = blockRef.BlockTableRecord;
                    CellContent value = c.Contents[0];
                    value.IsAutoScale = true;

                    // Apply the value of each atribute in the source block to the 
                    // coresponding block atrribute in the destination block.
                    // No guarentee that the attributes will be the same,
                    //    But this will fill in the asumes existing attributes.
                    foreach (ObjectId attRefId in blockRef.AttributeCollection)
                    {
                        AttributeReference attRef = (AttributeReference)tr.GetObject(attRefId, OpenMode.ForRead);

                        foreach (ObjectId attDefId in blockDef)
                        {
                            if (!(tr.GetObject(attDefId, OpenMode.ForRead) is AttributeDefinition attDef)) continue;
                            if (!attDef.Tag.Equals(attRef.Tag, StringComparison.OrdinalIgnoreCase)) continue;

                            value.SetBlockAttributeValue(attDef.ObjectId, attRef.TextString);
                            break;
                        }

                    }

                }

                // The layout is generated after all cell contents are set, and only then is the
                // table appended to paper space and registered with the transaction.
                table.GenerateLayout();
                paperSpace.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
            });
        }
    }
}
