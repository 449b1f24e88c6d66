/*
 * Implements AutoCAD commands for road markings: inserting a marking symbol, restyling selected
 * lightweight polylines with a road linetype and a constant width, drawing an offset copy of a
 * polyline in a chosen road linetype, and placing repeated text labels along a polyline. The
 * linetype commands follow the same setup order. LoadLinetypes brings every linetype named in the
 * configured .lin file into the drawing, LoadLineWidths reads a name-to-width map, and
 * GetSelectedRoadLineType picks the target linetype before any object is selected. Selection
 * reuses a suitable pick-first set and otherwise prompts. Database work runs inside
 * Active.UsingLockedTransaction lambdas, which signal failures by throwing
 * TransactionAbortedException.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CadDash.Properties;

namespace CadDash
{
    /// <summary>
    /// Groups the static command entry points and their helpers. It holds no fields, so each
    /// command reloads the linetype and width files it needs.
    /// </summary>
    public class RoadMarkingCommands
    {


        /// <summary>
        /// Reads the .lin file and collects every header name, then loads into the drawing only the
        /// names its linetype table does not already have, so existing definitions stay unchanged.
        /// Headers look like "*NAME,description". Lines that do not start with '*', such as pattern
        /// lines, are ignored.
        /// </summary>
        internal static void LoadLinetypes(string linFilePath)
        {
            List<string> lineTypeNames = new List<string>();
            // File.ReadLines streams the file lazily and throws if the path does not exist, which
            // happens before any transaction starts.
            foreach (string line in File.ReadLines(linFilePath))
            {
                if (line.StartsWith(@"*"))
                {
                    // The linetype header line starts with the name followed by a comma
                    int commaIdx = line.IndexOf(',');
                    // commaIdx > 1 requires at least one character between '*' and the comma. For
                    // "*EDGE,Edge line" commaIdx is 5, so Substring(1, 4) gives "EDGE". A header
                    // with no comma or an empty name is skipped.
                    if (commaIdx > 1)
                    {
                        string ltName = line.Substring(1, commaIdx - 1).Trim();
                        lineTypeNames.Add(ltName);
                    }
                }
            }
            // Names are collected before the transaction so the file is read outside it. Each
            // missing name causes a separate LoadLineTypeFile call against the same file.
            Active.UsingLockedTransaction(transaction =>
            {
                LinetypeTable ltTable = (LinetypeTable)transaction.GetObject(
                                Active.Database.LinetypeTableId, OpenMode.ForRead);

                foreach (var ltName in lineTypeNames)
                {
                    if (!ltTable.Has(ltName))
                    {
                        // Load the missing linetype from the .lin file
                        Active.Database.LoadLineTypeFile(ltName, linFilePath);
                    }
                }
            });
        }
        /// <summary>
        /// Builds a map from linetype name to width, reading lines shaped like "*NAME,width" and
        /// using the same name rule as LoadLinetypes. For "*EDGE, 0.15" the key is "EDGE" and the
        /// value is 0.15. The number is parsed with the invariant culture, so a decimal point is
        /// required in every locale. Lines whose width does not parse are dropped, a repeated name
        /// keeps the last width read, and keys compare case-sensitively.
        /// </summary>
        internal static Dictionary<string, double> LoadLineWidths(string widthsFilePath)
        {
            Dictionary<string, double> ret = new Dictionary<string, double>();
            foreach (string line in File.ReadLines(widthsFilePath))
            {
                if (line.StartsWith(@"*"))
                {
                    int commaIdx = line.IndexOf(',');
                    if (commaIdx > 1)
                    {
                        string ltName = line.Substring(1, commaIdx - 1).Trim();
                        if (double.TryParse(line.Substring(commaIdx + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double res))
                        {
                            ret[ltName] = res;
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Lets the user pick a symbol from the two road-marking categories, then places it
        /// interactively through a jig at the uniform scale stored in settings. If the picker
        /// returns nothing, the command prints a message and no transaction is started.
        /// </summary>
        [CommandMethod("CD_InsertRoadMarking")]
        public static void InsertRoadMarking()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor)) return;
            var categories = new List<Constants.SignCategoryName>
{
    Constants.SignCategoryName.Road_Markings,
    Constants.SignCategoryName.Road_Markings_Editable
};
            var signItem = SignCommandUtilites.GetSelectedSignItem(categories);

            if (signItem == null)
            {
                Active.WriteMessage("\nNo road marking Selected.");
                return;
            }
            Active.UsingLockedTransaction(transaction =>
            {
                SignCommandUtilites.PlaceSignUsingJig(new Scale3d(Settings.Default.SignScale), signItem, transaction);
            });

        }

        /// <summary>
        /// Restyles the selected lightweight polylines. For each one it sets the chosen linetype,
        /// sets the start and end width of every segment to the listed width, and turns on linetype
        /// generation. The linetype is chosen before selection, so cancelling the picker leaves the
        /// drawing untouched.
        /// </summary>
        [CommandMethod("CD_ConvertToRoadMarking", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void ConvertPolylineToRoadMarking()
        {
            
            if (!CommandUtilites.RequireUsable(Active.Editor))
                return;
            // Loading the linetypes first is what lets the Has check inside the transaction pass
            // for any name that appears in the .lin file.
            LoadLinetypes(Settings.Default.LineTypeFilePath);
            var lineWidths = LoadLineWidths(Settings.Default.LineWidthFilePath);
            string lineType = GetSelectedRoadLineType();
            if (lineType == null) {
                Active.WriteMessage("\nNo road line type Selected.");
                return;
            }

            // Check if there is a preselection:
            var preselectionTypes = CommandUtilites.GetPreSelectionTypes();
            
            PromptSelectionResult selRes;
            // The pick-first set is reused only when its types consist solely of polylines. Any
            // other preselection is cleared so GetSelection starts empty, and the "LWPOLYLINE"
            // filter limits interactive picks to lightweight polylines.
            if (preselectionTypes.Count == 1 && preselectionTypes.Contains("AcDbPolyline"))
            {
                 selRes = Active.Editor.SelectImplied();
            }
            else
            {
                Active.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                SelectionFilter filter = new SelectionFilter(new TypedValue[] {
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE")

                        });
                PromptSelectionOptions opts = new PromptSelectionOptions()
                {
                    MessageForAdding = "\nSelect one or more polylines: "
                };
                selRes = Active.Editor.GetSelection(opts, filter);
                if (selRes.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nNo polylines selected.");
                    return;
                }

            }
            Active.UsingLockedTransaction(transaction =>
            {
                // The linetype is checked once before the loop, so a missing linetype stops the
                // whole conversion instead of restyling some polylines and then failing on the
                // rest.
                if (!((LinetypeTable)transaction.GetObject(
                                Active.Database.LinetypeTableId, OpenMode.ForRead)).Has(lineType))
                    throw new TransactionAbortedException($"Linetype '{lineType}' is not loaded.");

                foreach (ObjectId id in selRes.Value.GetObjectIds())
                {
                    // Ids that do not open as a Polyline are skipped without error.
                    if (transaction.GetObject(id, OpenMode.ForRead) is Polyline polyline)
                    {
                        // Set the new linetype for the polyline
                        polyline.UpgradeOpen();
                        polyline.Linetype = lineType;
                        // A linetype missing from the widths file gives a width of 0.0, which
                        // overwrites any widths the polyline already had. With "EDGE" listed at
                        // 0.15, every vertex gets 0.15 at both its start and end, so each segment
                        // becomes a band of constant width.
                        double currentLineStartWidth = lineWidths.TryGetValue(lineType, out double listedWidth) ? listedWidth : 0.0;
                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            polyline.SetStartWidthAt(i, currentLineStartWidth);
                            polyline.SetEndWidthAt(i, currentLineStartWidth);
                        }
                        // Plinegen makes the dash pattern run continuously along the whole
                        // polyline instead of restarting at each vertex, which keeps dashes even
                        // across short segments.
                        polyline.Plinegen = true;
                    }
                }

            });
        }
        /// <summary>
        /// Creates a parallel copy of one polyline at a gap the user enters, in the chosen road
        /// linetype and width. The prompts come in the order linetype, gap, polyline, side, and
        /// cancelling any of them returns before the transaction starts. The gap is measured edge
        /// to edge, and CalculateAdjustedLineOffset widens it by half of each line's listed width.
        /// </summary>
        [CommandMethod("CD_AddOffsetLine", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void AddOffsetLine()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor))
                return;

            LoadLinetypes(Settings.Default.LineTypeFilePath);
            var lineWidths = LoadLineWidths(Settings.Default.LineWidthFilePath);
            string lineType = GetSelectedRoadLineType();
            if (lineType == null)
            {
                Active.WriteMessage("\nNo road line type Selected.");
                return;
            }

            var offsetResult = Active.Editor.GetDouble(new PromptDoubleOptions("\nSpecify offset gap: ")
            {
                DefaultValue = 0.05,  
            });
            if (offsetResult.Status != PromptStatus.OK) { 
                Active.WriteMessage("\nOperation canceled.");
                return; 
            }
            double offset = offsetResult.Value;

            // The pick-first set is used only when it holds exactly one object and its types
            // include polylines. Otherwise the set is cleared and a single entity is requested,
            // limited to the Polyline class itself because AddAllowedClass is given exactMatch
            // true.
            PromptSelectionResult selRes = Active.Editor.SelectImplied();
            // entRes stays null when the preselection is used, and the transaction checks that
            // null to decide which id to open.
            PromptEntityResult entRes = null;
            var preselectionTypes = CommandUtilites.GetPreSelectionTypes();
            if (!(selRes.Status == PromptStatus.OK &&
                            selRes.Value.Count == 1 &&
                            preselectionTypes.Contains("AcDbPolyline")))
            {
                // Prompt for selecting a polyline
                Active.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                PromptEntityOptions entOptions = new PromptEntityOptions("\nSelect a polyline: ");
                entOptions.SetRejectMessage("\nOnly polylines are allowed.");
                entOptions.AddAllowedClass(typeof(Polyline), true);
                entRes = Active.Editor.GetEntity(entOptions);
                if (entRes.Status != PromptStatus.OK)
                {
                    Active.Editor.WriteMessage("\nOperation canceled or invalid selection.");
                    return;
                }
            }

            PromptKeywordOptions side = new PromptKeywordOptions("\nSpecify the side to offset towards [Left/Right]: ", "Left Right")
            {
                AllowNone = false
            };
            PromptResult sideRes = Active.Editor.GetKeywords(side);
            if (sideRes.Status != PromptStatus.OK) { 
                Active.WriteMessage("\nOperation canceled."); 
                return; 
            }
            // Left is stored as a negative offset and Right as a positive one. GetOffsetCurves
            // uses this sign to choose the side, and CalculateAdjustedLineOffset keeps it.
            offset = sideRes.StringResult.Equals("Left", StringComparison.OrdinalIgnoreCase) ? -offset : offset;

            Active.UsingLockedTransaction(transaction =>
            {
                // Open the selected polyline
                Polyline polyline;
                if (entRes != null)
                {
                    polyline = (Polyline)transaction.GetObject(entRes.ObjectId, OpenMode.ForWrite);
                }
                else
                {
                    polyline = (Polyline)transaction.GetObject(selRes.Value.GetObjectIds()[0], OpenMode.ForWrite);
                }

                if (polyline == null)
                    throw new TransactionAbortedException("Failed to retrieve the selected polyline.");
                // The source polyline's current linetype and the new linetype each add half of
                // their listed width. With a source width of 0.15, a new width of 0.10 and a gap
                // of 0.05 to the Right, the offset is 0.05 + 0.125 = 0.175 between the
                // centrelines.
                double offsetToUse = CalculateAdjustedLineOffset(polyline.Linetype, lineType, offset);
                // Create the offset polyline
                var offsetPolylines = polyline.GetOffsetCurves(offsetToUse);
                if (offsetPolylines.Count == 0)
                    throw new TransactionAbortedException("Failed to create an offset polyline.");

                // Add the offset polyline to the current space
                foreach (DBObject offsetObject in offsetPolylines)
                {
                    var offsetPolyline = offsetObject as Polyline;
                    if (offsetPolyline != null)
                    {
                        CommandUtilites.AddEntityToCurrentSpace(offsetPolyline, transaction);
                        // Here a missing linetype only prints a message, unlike the conversion
                        // command, and the copy keeps the linetype it was created with. Widths are
                        // likewise changed only when the name is listed; otherwise the copy keeps
                        // the widths it came out of GetOffsetCurves with.
                        if (((LinetypeTable)transaction.GetObject(
                                                                Active.Database.LinetypeTableId, OpenMode.ForRead)).Has(lineType))
                        {
                            offsetPolyline.Linetype = lineType;
                        }
                        else
                        {
                            Active.WriteMessage($"\nLinetype '{lineType}' is not loaded.");
                        }
                        if (lineWidths.TryGetValue(lineType, out double currentLineStartWidth))
                        {
                            for (int i = 0; i < offsetPolyline.NumberOfVertices; i++)
                            {
                                offsetPolyline.SetStartWidthAt(i, currentLineStartWidth);
                                offsetPolyline.SetEndWidthAt(i, currentLineStartWidth);
                            }
                        }

                        offsetPolyline.Plinegen = true;
                    }
                }
            });
        }
        /// <summary>
        /// Turns an edge-to-edge gap into a centreline offset by adding half the sum of both listed
        /// widths in the direction of the gap. An unlisted name counts as width 0, and if neither
        /// name is listed the gap is returned unchanged. Math.Sign keeps the side: a gap of -0.05
        /// with widths 0.15 and 0.10 gives -0.175. A gap of 0 gives a sign of 0, so the result
        /// stays 0 whatever the widths. The widths file is read again on every call.
        /// </summary>
        internal static double CalculateAdjustedLineOffset(string lineType1, string lineType2, double targetOffset)
        {
            var lineWidths = LoadLineWidths(Settings.Default.LineWidthFilePath);
            bool hasWidth1 = lineWidths.TryGetValue(lineType1, out double width1);
            bool hasWidth2 = lineWidths.TryGetValue(lineType2, out double width2);

            if (!hasWidth1 && !hasWidth2)
            {
                return targetOffset;
            }
            double width = (hasWidth1 ? width1 : 0) + (hasWidth2 ? width2 : 0);
            return targetOffset + Math.Sign(targetOffset) * (width / 2.0);
        }
        /// <summary>
        /// Returns the linetype name for the current command. When the command was started from the
        /// GUI, it returns the name already stored in CommandContext and resets RunFromGui, so the
        /// next command shows the picker again. Otherwise it shows the modal selector and returns
        /// null unless the window closes with true.
        /// </summary>
        public static string GetSelectedRoadLineType()
        {
            if (CommandContext.RunFromGui)
            {
                CommandContext.RunFromGui = false;
                return CommandContext.SelectedLineType;
            }

            var selector = new RoadLineSelectorWindow();
            if (Application.ShowModalWindow(selector) != true)
                return null;
            return selector.SelectedRoadLineItem.Name;
        }




        /// <summary>
        /// Places repeated text labels along one polyline. Answering No uses fixed settings (every
        /// 30 units, height 0.5, 0.5 to the right, STANDARD style) and tries to take the label from
        /// the polyline's linetype name. Answering Yes prompts for the text, interval, height,
        /// offset and side. Both paths end in RunAnnotatePolyline, which draws the labels.
        /// </summary>
        [CommandMethod("CD_AnnotatePolyline", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void AnnotatePolyline()
        {
            
            if (!CommandUtilites.RequireUsable(Active.Editor))
                return;

            PromptSelectionResult selRes = Active.Editor.SelectImplied();
            var preselectionTypes = CommandUtilites.GetPreSelectionTypes();
            PromptEntityResult entRes = null;
            ObjectId polylineId;
            if (!(selRes.Status == PromptStatus.OK &&
                            selRes.Value.Count == 1 &&
                            preselectionTypes.Contains("AcDbPolyline")))
            {
                // Prompt for polyline selection
                Active.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                PromptEntityOptions entOptions = new PromptEntityOptions("\nSelect a polyline: ");
                entOptions.SetRejectMessage("\nOnly polylines are allowed.");
                entOptions.AddAllowedClass(typeof(Polyline), true);
                entRes = Active.Editor.GetEntity(entOptions);
                if (entRes.Status != PromptStatus.OK)
                {
                    Active.Editor.WriteMessage("\nOperation canceled or invalid selection.");
                    return;
                }
                polylineId = entRes.ObjectId;
            }
            else {
                polylineId = selRes.Value.GetObjectIds()[0];
            }

            var keywordOptions = new PromptKeywordOptions("\nSpecify settings [Yes/No]: ");
            keywordOptions.Keywords.Add("Yes");
            keywordOptions.Keywords.Add("No");
            keywordOptions.Keywords.Default = "No";

            PromptResult keywordRes = Active.Editor.GetKeywords(keywordOptions);
            if (keywordRes.Status != PromptStatus.OK)
            {
                Active.WriteMessage("\nOperation canceled.");
                return;
            }
            // GetKeywords returns the keyword name, so comparing exactly with "No" separates the
            // two paths, and every other result takes the prompting path.
            if (keywordRes.StringResult == "No")
            {
                string text = null;
                string sourceName = null;
                // This short transaction only reads the linetype name, and the captured sourceName
                // carries it out of the lambda for parsing.
                Active.UsingLockedTransaction(transaction =>
                {
                    var polyline = (Polyline)transaction.GetObject(polylineId, OpenMode.ForRead);
                    if (polyline != null)
                    {
                        sourceName = polyline.Linetype;
                    }
                });
                if (!string.IsNullOrEmpty(sourceName))
                {
                    // The label is the part before the first underscore when that part is an
                    // integer or an integer followed by one letter. "12_SOLID" gives "12" and
                    // "12A_SOLID" gives "12A". "SOLID" has no underscore and "AB_X" fails the
                    // number test, so both give no label and the user is prompted.
                    string[] parts = sourceName.Split('_');

                    if (parts.Length > 1)
                    {
                        string potentialStationNumStr = parts[0];
                        if (!string.IsNullOrEmpty(potentialStationNumStr))
                        {
                            if (int.TryParse(potentialStationNumStr, out _))
                            {
                                text = potentialStationNumStr;
                            }
                            else if (potentialStationNumStr.Length > 1)
                            {
                                char lastChar = potentialStationNumStr[potentialStationNumStr.Length - 1];
                                string numericPart = potentialStationNumStr.Substring(0, potentialStationNumStr.Length - 1);
                                if (char.IsLetter(lastChar) && int.TryParse(numericPart, out _))
                                {
                                    text = potentialStationNumStr;
                                }
                            }
                        }
                    }
                }
                // This prompt is also reached when the linetype name gives no label. Cancelling it
                // ends the command without drawing.
                if (string.IsNullOrEmpty(text))
                {
                    var textOptions = new PromptStringOptions("\nEnter display text: ")
                    {
                        AllowSpaces = true
                    };
                    var textResult = Active.Editor.GetString(textOptions);

                    if (textResult.Status != PromptStatus.OK)
                    {
                        Active.WriteMessage("\nOperation canceled.");
                        return;
                    }

                    text = textResult.StringResult;
                }
                // These fixed values are the same as the defaults offered by the prompts on the
                // Yes path.
                var interval = 30;
                var font = "STANDARD";
                double textHeight = 0.5;
                double offsetDistance = 0.5; 
                string side = "Right";
                RunAnnotatePolyline(polylineId, text, interval, font, textHeight, offsetDistance, side);
            }
            else {
                var textOptions = new PromptStringOptions("\nEnter display text: ")
                {
                    AllowSpaces = true
                };
                var textResult = Active.Editor.GetString(textOptions);

                if (textResult.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nOperation canceled.");
                    return;
                }

                string text = textResult.StringResult;


                // The interval is not checked here. RunAnnotatePolyline rejects zero, negative and
                // longer-than-polyline values inside its transaction.
                var intervalOptions = new PromptDoubleOptions("\nEnter length interval (e.g., 20): ")
                {
                    DefaultValue = 30 
                };
                var intervalResult = Active.Editor.GetDouble(intervalOptions);
                if (intervalResult.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nOperation canceled.");
                    return;
                }
                double interval = intervalResult.Value;


                var heightOptions = new PromptDoubleOptions("\nEnter text height: ")
                {
                    DefaultValue = 0.5
                };
                var heightResult = Active.Editor.GetDouble(heightOptions);
                if (heightResult.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nOperation canceled.");
                    return;
                }
                double textHeight = heightResult.Value;


                var offsetOptions = new PromptDoubleOptions("\nEnter offset distance: ")
                {
                    DefaultValue = 0.5
                };
                var offsetResult = Active.Editor.GetDouble(offsetOptions);
                if (offsetResult.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nOperation canceled.");
                    return;
                }
                double offsetDistance = offsetResult.Value;

                var sideOptions = new PromptKeywordOptions("\nSpecify side for annotation [Left/Right]: ")
                {
                    AllowNone = false
                };
                sideOptions.Keywords.Add("Left");
                sideOptions.Keywords.Add("Right");

                var sideResult = Active.Editor.GetKeywords(sideOptions);
                if (sideResult.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nOperation canceled.");
                    return;
                }

                string side = sideResult.StringResult;

                // The Yes path also passes "STANDARD" as the text style name, so the user's
                // answers never change the style.
                RunAnnotatePolyline(polylineId, text, interval, "STANDARD", textHeight, offsetDistance, side);
            }
        }
        /// <summary>
        /// Draws floor(length / interval) centred DBText labels. The first sits one interval from
        /// the start and each next one an interval further on, so no label is placed at the start
        /// point. For a length of 95 and an interval of 30, labels go at 30, 60 and 90. The font
        /// argument is looked up as a text style name, and the drawing's current style is used if
        /// it is not found.
        /// </summary>
        internal static void RunAnnotatePolyline(
            ObjectId polylineId,
            string text,
            double interval,
            string font,
            double textHeight,
            double offsetDistance,
            string side)
        {
            
            Active.UsingLockedTransaction(transaction =>
            {
                var textStyleTable = (TextStyleTable)transaction.GetObject(
                    Active.Database.TextStyleTableId, OpenMode.ForRead);
                ObjectId textStyleId = Active.Database.Textstyle;
                if (textStyleTable.Has(font))
                {
                    textStyleId = textStyleTable[font];
                }
                else
                {
                    Active.WriteMessage($"\nFont style '{font}' not found. Using current style.");
                }

                var polyline = (Polyline)transaction.GetObject(polylineId, OpenMode.ForRead);
                var polylineLength = polyline.Length;

                // The check runs before the division, so an interval of 0 never reaches it. A
                // length equal to the interval still gives one label, placed at the end point.
                if (polylineLength < interval || interval <= 0)
                    throw new TransactionAbortedException("The polyline is too short for the specified interval, or interval is invalid.");


                var markedLength = interval;


                double count = polylineLength / interval;
                int intCount = (int)count;
                if (intCount == 0)
                    throw new TransactionAbortedException("The polyline is too short for any interval markings.");
                // Above 1000 labels the user must confirm. Any answer other than Yes, including a
                // cancel, throws inside the transaction before any text is added.
                if (intCount > 1000) {
                    var args = new PromptKeywordOptions("\nMore than 1000 numbers will be drawn. Continue? [Yes/No]: ", "Yes No")
                    {
                        AllowNone = false
                    };
                    var answer = Active.Editor.GetKeywords(args);
                    if (answer.Status != PromptStatus.OK ||
                        answer.StringResult.Equals("No", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new TransactionAbortedException("Operation canceled");
                    }

                }

                for (int i = 0; i < intCount; i++) {
                    // The 1e-6 tolerance still lets a label be placed when floating-point
                    // accumulation pushes markedLength slightly past the length.
                    if (markedLength > polylineLength + 1e-6)
                        break;

                    Point3d pointOnCurve = polyline.GetPointAtDist(markedLength);
                    // The direction comes from the first derivative at the parameter for this
                    // distance, flattened to XY and normalised. A zero-length result goes on to
                    // the fallbacks below.
                    Vector3d derivative = polyline.GetFirstDerivative(
                    polyline.GetParameterAtDistance(markedLength)
                    );
                    Vector3d textDirection = new Vector3d(derivative.X, derivative.Y, 0).GetNormal();
                    if (textDirection.IsZeroLength())
                    {
                        // The fallbacks, in order: the X axis if the first two vertices coincide
                        // in XY, otherwise the start-to-end chord flattened to XY, otherwise the X
                        // axis when that chord is zero, as on a closed polyline whose end meets
                        // its start.
                        if (polyline.NumberOfVertices > 1)
                        {
                            Point3d p0 = polyline.StartPoint;
                            Point3d p1 = polyline.GetPoint3dAt(1);
                            if (Math.Abs(p0.X - p1.X) < 1e-9 && Math.Abs(p0.Y - p1.Y) < 1e-9)
                            {
                                textDirection = Vector3d.XAxis;
                            }
                            else
                            {
                                textDirection = polyline.EndPoint - polyline.StartPoint;
                                if (textDirection.Length > 1e-9)
                                {
                                    textDirection = new Vector3d(textDirection.X, textDirection.Y, 0).GetNormal();
                                    if (textDirection.IsZeroLength())
                                    {
                                        textDirection = Vector3d.XAxis;
                                    }
                                }
                                else
                                {
                                    textDirection = Vector3d.XAxis;
                                }
                            }
                        }
                        else
                        {
                            textDirection = Vector3d.XAxis;
                        }
                    }

                    // The rotation is normalised into [0, 2π) only for the flip test. For example,
                    // atan2 of (0, -1) is -π/2, which normalises to 3π/2.
                    double textRotation = Math.Atan2(textDirection.Y, textDirection.X);

                    double normalizedRotation = textRotation;
                    while (normalizedRotation < 0)
                        normalizedRotation += 2.0 * Math.PI;
                    while (normalizedRotation >= 2.0 * Math.PI)
                        normalizedRotation -= 2.0 * Math.PI;

                    const double lowerFlipAngle = 2.0 * Math.PI / 3.0;
                    const double upperFlipAngle = 4.0 * Math.PI / 3.0;

                    // Directions strictly between 120° and 240° are turned half a turn so labels
                    // are not upside down. A direction of (-1, 0) gives π, which is in that range,
                    // so the text gets a rotation of 2π and reads left to right. Directions of
                    // exactly 120° or 240° are not flipped.
                    if (normalizedRotation > lowerFlipAngle && normalizedRotation < upperFlipAngle)
                    {
                        textRotation += Math.PI;
                    }

                    // The side offset uses textDirection rather than the flipped rotation, so Left
                    // and Right stay relative to the polyline's own direction. Left turns it +90°
                    // (counter-clockwise) and any other value turns it -90°. A direction of (1, 0)
                    // with Left and an offset of 0.5 puts the text 0.5 above the curve.
                    double offsetDirection = side.Equals("Left", StringComparison.OrdinalIgnoreCase)
                        ? Math.PI / 2.0
                        : -Math.PI / 2.0;


                    Vector3d offsetVector = textDirection.RotateBy(offsetDirection, Vector3d.ZAxis);


                    Point3d textPosition = pointOnCurve + offsetVector * offsetDistance;


                    // Both alignment modes are centred, so AlignmentPoint is what places the text,
                    // and Position is set to the same point.
                    CommandUtilites.AddEntityToCurrentSpace(new DBText
                    {
                        Position = textPosition,
                        TextString = text,
                        Height = textHeight,
                        TextStyleId = textStyleId,
                        Rotation = textRotation,
                        HorizontalMode = TextHorizontalMode.TextCenter,
                        VerticalMode = TextVerticalMode.TextVerticalMid,
                        AlignmentPoint = textPosition
                    }, transaction);

                    // markedLength grows by one interval per pass, so labels fall at interval, 2 ×
                    // interval, and so on up to intCount × interval.
                    markedLength += interval;

                }
            });
        }
    
    }


}
