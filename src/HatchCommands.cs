/*
 * Turns selected lightweight polylines into solid-filled bands of a chosen width. Each polyline is
 * offset by half the width to both sides, and the pieces are joined. Any ends left open are closed
 * with connector polylines, and then every joined polyline becomes an external loop of one
 * associative SOLID hatch. All database work for all selected polylines happens in a single locked
 * transaction. JoinWhatYouCan, CanJoin and GetOpenPolylines are the helpers for joining pieces and
 * finding open ends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadDash
{
    public class HatchCommands
    {
        /// <summary>
        /// Prompts in this order: polylines (unless exactly one polyline type is preselected), then
        /// width, then whether to keep the original. The database is changed only after all
        /// prompts.
        /// </summary>
        [CommandMethod("CD_HatchFromPolyline")]
        public static void HatchFromPolyline()
        {
            if (!CommandUtilites.RequireUsable(Active.Editor))
                return;

            // Check if one polyline is preselected
            var preSelectionTypes = CommandUtilites.GetPreSelectionTypes();
            PromptSelectionResult selRes;
            // Uses the implied selection only when every preselected object is an AcDbPolyline.
            // With a mix of types, the preselection is cleared and the user is prompted.
            if (preSelectionTypes.Count == 1 && preSelectionTypes.Contains("AcDbPolyline"))
            {
                selRes = Active.Editor.SelectImplied();
            }
            else
            {
                // Clears the preselection so that GetSelection below starts a fresh prompt with
                // the LWPOLYLINE filter.
                Active.Editor.SetImpliedSelection(Array.Empty<ObjectId>());

                // Select one or more polylines
                var filter = new SelectionFilter(
                    new TypedValue[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") }
                    );
                var prompt = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect one or more polylines: "
                };

                selRes = Active.Editor.GetSelection(prompt, filter);
                if (selRes.Status != PromptStatus.OK)
                {
                    Active.WriteMessage("\nNo polylines selected.");
                    return;
                }
            }

            var widthOptions = new PromptDoubleOptions("\nSpecify hatch width: ")
            {
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = 1.0
            };
            var widthResult = Active.Editor.GetDouble(widthOptions);
            if (widthResult.Status != PromptStatus.OK)
            {
                Active.WriteMessage("\nOperation canceled or invalid offset distance.");
                return;
            }
            // Each side gets half the width. For example, a width of 2.0 offsets by 1.0 and by
            // -1.0, so the two offset curves are 2.0 apart.
            var offsetDistance = widthResult.Value / 2;

            var keepPolylineKeywords = new PromptKeywordOptions("\nKeep the original polyline? [Yes/No]: ", "Yes No")
            {
                AllowNone = false,
            };
            // Erasing happens only when this prompt returns OK with "No". Any other status leaves
            // the original polyline in place.
            keepPolylineKeywords.Keywords.Default = "Yes";
            PromptResult polylineKeywordResult = Active.Editor.GetKeywords(keepPolylineKeywords);

            // Any exception thrown inside this lambda leaves the loop, so the polylines after the
            // failing one are not processed.
            Active.UsingLockedTransaction(transaction =>
            {
                foreach (var selectionId in selRes.Value.GetObjectIds())
                {
                    // Selected objects that are not Polyline are skipped rather than failing the
                    // command.
                    var polyline = transaction.GetObject(selectionId, OpenMode.ForRead) as Polyline;
                    if (polyline == null)
                        continue;

                    var offsetPolylineOutside = polyline.GetOffsetCurves(offsetDistance);
                    var offsetPolylineInside = polyline.GetOffsetCurves(-offsetDistance);

                    // Both sides must produce at least one curve. Otherwise no band can be built,
                    // and the command stops with this exception.
                    if (offsetPolylineOutside.Count == 0 || offsetPolylineInside.Count == 0)
                    {
                        throw new TransactionAbortedException("Failed to create an offset polyline.");
                    }

                    // Create a combined collection of resulting polylines
                    var combinedPolylines = new DBObjectCollection();
                    // Both offset sides go into one collection, so the join step below can connect
                    // pieces from either side.
                    foreach (DBObject item in offsetPolylineOutside)
                    {
                        combinedPolylines.Add(item);
                    }
                    foreach (DBObject item in offsetPolylineInside)
                    {
                        combinedPolylines.Add(item);
                    }

                    //Filter only for Polyline
                    List<Polyline> allResultingPolylines = combinedPolylines
                        .OfType<Polyline>()
                        .ToList();

                    //Join what you can
                    allResultingPolylines = JoinWhatYouCan(allResultingPolylines);

                    //After the join we should have at least one open polyline. 
                    var openPolylines = GetOpenPolylines(allResultingPolylines);

                    //Now close the "C" polyline. It can happen, that it is split into multiple polylines. Join those.
                    if (openPolylines.Count == 2)
                    {
                        // Two open pieces are the two sides of the band. These distances decide
                        // which of the second piece's ends faces the first piece's start. For
                        // example, if the first piece starts at (0,1), and the second runs from
                        // (0,-1) to (10,-1), then distance1s is 2 and distance2s is about 10.2, so
                        // start connects to start and end connects to end.
                        var distance1s = openPolylines[0].StartPoint.DistanceTo(openPolylines[1].StartPoint);
                        var distance2s = openPolylines[0].StartPoint.DistanceTo(openPolylines[1].EndPoint);

                        // Each connector is a two-vertex segment at the source polyline's
                        // elevation. The joins below turn the two pieces and both connectors into
                        // one closed outline.
                        var verticalLine1 = new Polyline(2) { Elevation = polyline.Elevation };
                        verticalLine1.AddVertexAt(0, new Point2d(openPolylines[0].StartPoint.X, openPolylines[0].StartPoint.Y), 0, 0, 0);
                        var verticalLine2 = new Polyline(2) { Elevation = polyline.Elevation };
                        verticalLine2.AddVertexAt(0, new Point2d(openPolylines[0].EndPoint.X, openPolylines[0].EndPoint.Y), 0, 0, 0);

                        if (distance1s <= distance2s)
                        {
                            verticalLine1.AddVertexAt(1, new Point2d(openPolylines[1].StartPoint.X, openPolylines[1].StartPoint.Y), 0, 0, 0);
                            verticalLine2.AddVertexAt(1, new Point2d(openPolylines[1].EndPoint.X, openPolylines[1].EndPoint.Y), 0, 0, 0);
                        }
                        else
                        {
                            verticalLine1.AddVertexAt(1, new Point2d(openPolylines[1].EndPoint.X, openPolylines[1].EndPoint.Y), 0, 0, 0);
                            verticalLine2.AddVertexAt(1, new Point2d(openPolylines[1].StartPoint.X, openPolylines[1].StartPoint.Y), 0, 0, 0);
                        }

                        allResultingPolylines.Add(verticalLine1);
                        allResultingPolylines.Add(verticalLine2);
                        allResultingPolylines = JoinWhatYouCan(allResultingPolylines);
                    }
                    else if (openPolylines.Count == 1)
                    {
                        // Only one open piece is left. The gap is closed by a four-vertex polyline
                        // that runs from that piece's start, through the source polyline's two end
                        // points, and back to the piece's end.
                        var distance1s = openPolylines[0].StartPoint.DistanceTo(polyline.StartPoint);
                        var distance2s = openPolylines[0].StartPoint.DistanceTo(polyline.EndPoint);

                        /*
                         * First we connect the endpoints. Always the start point of the offste polyline with the endpoin
                         * of the polyline. 
                         * However we cannot be sure, from which direction we started drawing the polyline. 

                         * So we have to compare the startpoint of the polyline, to the start and endpoint of the offset polyline. 
                         * Then we see, which endpoint is closer and draw the middle line accordingly.
                         */
                        var gapClosingPolyline = new Polyline(4) { Elevation = polyline.Elevation };

                        gapClosingPolyline.AddVertexAt(0, new Point2d(openPolylines[0].StartPoint.X, openPolylines[0].StartPoint.Y), 0, 0, 0);
                        // The source end nearer to the piece's start comes second, so the closing
                        // polyline visits the two source end points in the order nearest that
                        // start first.
                        if (distance1s <= distance2s)
                        {
                            gapClosingPolyline.AddVertexAt(1, new Point2d(polyline.StartPoint.X, polyline.StartPoint.Y), 0, 0, 0);
                            gapClosingPolyline.AddVertexAt(2, new Point2d(polyline.EndPoint.X, polyline.EndPoint.Y), 0, 0, 0);
                        }
                        else
                        {
                            gapClosingPolyline.AddVertexAt(1, new Point2d(polyline.EndPoint.X, polyline.EndPoint.Y), 0, 0, 0);
                            gapClosingPolyline.AddVertexAt(2, new Point2d(polyline.StartPoint.X, polyline.StartPoint.Y), 0, 0, 0);
                        }
                        gapClosingPolyline.AddVertexAt(3, new Point2d(openPolylines[0].EndPoint.X, openPolylines[0].EndPoint.Y), 0, 0, 0);
                        allResultingPolylines.Add(gapClosingPolyline);
                        allResultingPolylines = JoinWhatYouCan(allResultingPolylines);
                    }

                    // Each resulting polyline is added to the drawing before the hatch, because
                    // hatch loops refer to boundary objects by ObjectId.
                    foreach (var entity in allResultingPolylines)
                    {
                        CommandUtilites.AddEntityToCurrentSpace(entity, transaction);
                    }

                    // The hatch is added to the drawing before its pattern and loops are set.
                    using (var hatch = new Hatch())
                    {
                        CommandUtilites.AddEntityToCurrentSpace(hatch, transaction);

                        hatch.SetDatabaseDefaults();
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        // Outer style fills only the outermost area bounded by the loops.
                        hatch.HatchStyle = HatchStyle.Outer;
                        hatch.Associative = true;

                        hatch.Normal = polyline.Normal;
                        // Each joined polyline becomes its own external loop. When more than two
                        // open pieces remain, or none remain, no connector is added and the pieces
                        // are used as they are.
                        foreach (var loopItem in allResultingPolylines)
                        {
                            var boundaryIds = new ObjectIdCollection();
                            boundaryIds.Add(loopItem.Id);

                            hatch.AppendLoop(HatchLoopTypes.External, boundaryIds);
                        }
                        // The hatch fill is computed only after all loops have been appended.
                        hatch.EvaluateHatch(true);
                    }

                    if (polylineKeywordResult.Status == PromptStatus.OK && polylineKeywordResult.StringResult == "No")
                    {
                        // The original was opened for read, so it must be upgraded before it can
                        // be erased.
                        polyline.UpgradeOpen();
                        polyline.Erase();
                    }
                }
            });
        }

        /// <summary>
        /// Returns a list of polylines, that are open
        /// </summary>
        private static List<Polyline> GetOpenPolylines(List<Polyline> polylines)
        {
            // Decides by the Closed flag only. A polyline whose ends touch but whose Closed flag
            // is false counts as open.
            var openPolylines = new List<Polyline>();
            foreach (var polyline in polylines)
            {
                if (!polyline.Closed)
                {
                    openPolylines.Add(polyline);
                }
            }
            return openPolylines;
        }

        /// <summary>
        /// Checks if two polylines can be joined by comparing their start and end points
        /// </summary>
        private static bool CanJoin(Polyline a, Polyline b, double tol)
        {
            // Returns true if any end of a lies within tol of any end of b. Neither polyline is
            // changed.
            return
                a.StartPoint.DistanceTo(b.StartPoint) <= tol ||
                a.StartPoint.DistanceTo(b.EndPoint) <= tol ||
                a.EndPoint.DistanceTo(b.StartPoint) <= tol ||
                a.EndPoint.DistanceTo(b.EndPoint) <= tol;
        }

        /// <summary>
        /// Joins the polylines in a list to one or more separate polylines.
        /// Multiple polylines might return, if the initial list's polylines did not connect.
        /// </summary>
        private static List<Polyline> JoinWhatYouCan(IEnumerable<Polyline> input)
        {
            // work copy
            var remaining = new List<Polyline>(input);
            // Copies the input into a new list, so removing items while joining leaves the
            // caller's sequence untouched. Empty input returns an empty list.
            var results = new List<Polyline>();

            // Ends that lie within the global point tolerance count as touching.
            double tol = Tolerance.Global.EqualPoint;

            while (remaining.Count > 0)
            {
                // take a seed
                var current = remaining[0];
                // The seed grows by joining, and each joined candidate is removed, so every input
                // polyline ends up in exactly one result.
                remaining.RemoveAt(0);

                bool joinedSomething;
                do
                {
                    joinedSomething = false;

                    // Iterates backward so that RemoveAt(i) shifts only the items already visited.
                    for (int i = remaining.Count - 1; i >= 0; i--)
                    {
                        var candidate = remaining[i];

                        if (CanJoin(current, candidate, tol))
                        {
                            try
                            {
                                // The seed's ends move with each join, so a candidate rejected
                                // earlier in a pass may fit later. The do/while repeats passes
                                // until a pass joins nothing. For example, with seed (0,0)-(1,0)
                                // and remaining [(1,0)-(2,0), (2,0)-(3,0)], the first pass joins
                                // only the first of these, and the second pass joins (2,0)-(3,0).
                                current.JoinEntities(new[] { candidate });
                                // If JoinEntities throws, the catch leaves the candidate in the
                                // list. It either joins in a later pass or becomes a seed of its
                                // own.
                                remaining.RemoveAt(i);
                                joinedSomething = true;
                            }
                            catch
                            {
                                // ignore and continue
                            }
                        }
                    }

                } while (joinedSomething);

                // finished this chain
                results.Add(current);
            }

            // Returns the joined chains, which are as many as the input or fewer. Each result is
            // the seed object itself after its candidates were joined into it.
            return results;
        }
    }
}
