using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using CadDash.Properties;

namespace CadDash
{
    /// <summary>
    /// Helpers that import sign, signpost, marker post and text blocks, let the user place them
    /// with jigs, then put each on a layer and tag it with a "Type" xrecord that later lookups
    /// match on.
    /// </summary>
    public class SignCommandUtilites
    {
        /// <summary>
        /// The connection line is tagged "SignConnectionLine" so GetSignStackBasePoint can tell it
        /// apart from other lines touching a sign.
        /// </summary>
        public static void CreateSignConnectionLine(Point3d p1, Point3d p2, Transaction tr)
        {
            Line line = new Line(p1, p2);
            CommandUtilites.PutOnLayer(line, Settings.Default.SignpostLayer, tr);
            CommandUtilites.AddEntityToCurrentSpace(line, tr);
            CommandUtilites.AddXrecord(line, Constants.TypeIdentifierKey, Constants.ConnectionLineIdentifier, tr);
        }

        // Method to get the top point of a sign
        public static bool GetSignTopPoint(BlockReference signReference, Transaction transaction, out Point3d topPoint)
        {
            // Origin is only a placeholder; callers must check the return value, since false means
            // no "TOP" attribute was found.
            topPoint = Point3d.Origin;
            foreach (ObjectId id in signReference.AttributeCollection)
            {
                AttributeReference attRef = (transaction.GetObject(id, OpenMode.ForRead) as AttributeReference);
                // The tag is matched case-insensitively and the first match wins.
                if(attRef != null && attRef.Tag.Equals("TOP", StringComparison.OrdinalIgnoreCase))
                {
                    topPoint = attRef.Position;
                    return true;
                }
            }

            return false;
        }

        //gets the base of sign if the sign is connected to other signs
        public static Point3d GetSignStackBasePoint(BlockReference sign, Transaction tr, double tolerance = 0.001, List<ObjectId> visitedSigns = null)
        {
            // Initialize the visitedSigns list if it wasn't provided
            visitedSigns = visitedSigns ?? new List<ObjectId>();

            // Get the nearby entities, such as other signs and post
            var touchingEntities = CommandUtilites.GetEntitiesTouchingBlockOrigin(sign, tr, tolerance);

            foreach (var signOrPost in touchingEntities)
            {
                // Determine if the entity is a line or a sign
                Line validLine = signOrPost as Line;
                // A connection line means this sign hangs from a post, so the far end of the line
                // is the post position and the search stops here.
                if (validLine != null && CommandUtilites.GetXrecord(signOrPost, Constants.TypeIdentifierKey, tr) == Constants.ConnectionLineIdentifier)
                {
                    // Check if the checked sign's position overlaps with LineStartPoint or LineEndPoint.
                    Point3d lineStartPoint = validLine.StartPoint;
                    Point3d lineEndPoint = validLine.EndPoint;
                    Point3d signOrigin = sign.Position;

                    // Calculate distances from the sign's origin to each end point of the line.
                    double distanceToStart = signOrigin.DistanceTo(lineStartPoint);
                    double distanceToEnd = signOrigin.DistanceTo(lineEndPoint);

                    // If neither end point is within the tolerance, skip to the next entity.
                    if (distanceToStart > tolerance && distanceToEnd > tolerance)
                    {
                        // A line that touches the sign but does not end at its origin belongs to
                        // something else.
                        continue;
                    }

                    // The base point is the end point that is farthest from the sign's origin.
                    return distanceToStart > distanceToEnd ? lineStartPoint : lineEndPoint;
                }

                // A sign whose TOP point sits on this sign's origin is the one below it in the
                // stack, so the search continues downward from that sign.
                var connectedSign = signOrPost as BlockReference;
                Point3d topPoint;
                if (connectedSign != null && CommandUtilites.GetXrecord(connectedSign, Constants.TypeIdentifierKey, tr) == Constants.SignIdentifier &&
                    GetSignTopPoint(connectedSign, tr, out topPoint))
                {
                    bool previousSignIsAlignedWithNewSign = sign.Position.DistanceTo(topPoint) <= tolerance;
                    // The visited list stops endless recursion when two signs each report the
                    // other as their lower neighbour.
                    if (previousSignIsAlignedWithNewSign && !visitedSigns.Contains(connectedSign.ObjectId))
                    {
                        // If there's another sign connected, mark the current one as visited
                        // and make a recursive call with that sign
                        visitedSigns.Add(connectedSign.ObjectId);

                        return GetSignStackBasePoint(connectedSign, tr, tolerance, visitedSigns);

                    }
                }
            }

            //couldn't find any nearby sign or post so handle it as normal sign
            return sign.Position;
        }
        /// <summary>
        /// When the command was started from the GUI, the item chosen there is used once and the
        /// flag is cleared, so the next call opens the selector window again. Returns null if the
        /// window is cancelled.
        /// </summary>
        public static SignItems.SignItem GetSelectedSignItem(
             List<Constants.SignCategoryName> categoriesFilter = null,
             List<Constants.SignCategoryName> excludingCategoriesFilter = null)
        {
            if(CommandContext.RunFromGui == true)
            {
                CommandContext.RunFromGui = false;
                return CommandContext.SelectedSignItem;
            }
            SignSelectorWindow window = new SignSelectorWindow(categoriesFilter,excludingCategoriesFilter);
            // Show the window as a modal dialog
            if (Application.ShowModalWindow(window) == true)
            {
                return window.SelectedSignItem;
            }
            return null;
        }
        public static BlockReference PlaceSignPostUsingJig(Scale3d scaleFactors, Transaction tr)
        {

            string baseSignFolder = Settings.Default.StreetSignFilePath;

            // An empty path would make the post file resolve relative to the working directory, so
            // the transaction is aborted instead.
            if (String.IsNullOrEmpty(baseSignFolder))
            {
                throw new TransactionAbortedException("StreetSignFilePath setting is not configured");
            }

            //making sure the root path is properly formatted
            if (!baseSignFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseSignFolder = baseSignFolder + Path.DirectorySeparatorChar.ToString();
            }

            string filePath = Path.Combine(baseSignFolder, "Liiklusmärgi post.dwg");

            var signpostRef = CommandUtilites.ImportScaledBlock(scaleFactors, filePath, "Liiklusmärgi post");
            CommandUtilites.AddEntityToCurrentSpace(signpostRef, tr);

            // Ready jig and place it on current position of signpost
            CustomJig.BlockReferenceJig jig = new CustomJig.BlockReferenceJig(signpostRef, tr, null);
            jig.PointMessage = "\nSpecify post position";
            jig.RotateMessage = "\nSpecify post rotation";
            // Offsets the rotation by a quarter turn, for example a drag along the X axis gives 90
            // degrees.
            jig.AngleOffset = Math.PI / 2;
            // Each failed or cancelled drag throws TransactionAbortedException so the caller's
            // transaction is rolled back, including the reference already added to the space.
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set sign post position");
            }
            // The first drag fixes the position and the second, in rotation state, fixes the
            // angle, so the order matters.
            jig.State = CustomJig.BlockReferenceJig.JigState.Rotation;
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set sign post rotation");
            }
            CommandUtilites.PutOnLayer(signpostRef, Settings.Default.SignpostLayer, tr);
            CommandUtilites.AddXrecord(signpostRef, Constants.TypeIdentifierKey, Constants.SignpostIdentifier, tr);
            return signpostRef;
        }
        public static BlockReference AddSignToPostUsingJig(Scale3d scaleFactors, SignItems.SignItem signItem, BlockReference postReference, Transaction tr)
        {
            string name = signItem.Name;
            // Editable signs get a unique block name with the Guid in "N" format, for example
            // "Name_3f2a...", so editing the text of one placed copy does not change the
            // definition shared by others.
            if(Constants.SignCategories[signItem.Category].Editable == true)
            {
                // The same naming rule is repeated in each Place method and has to stay consistent
                // across them.
                name = string.Format("{0}_{1:N}", signItem.Name, Guid.NewGuid());
            }
            var signBlockRef = CommandUtilites.ImportScaledBlock(scaleFactors, signItem.FilePath, name);
            CommandUtilites.AddEntityToCurrentSpace(signBlockRef, tr);
            // Build attribute reference mappings
            Dictionary<ObjectId, ObjectId> attributeReferenceMapping = SignCommandUtilites.BuildAttributeReferenceMap(tr, signBlockRef);
            // Set the initial rotation of the sign's BlockReference based on the signpost's rotation
            signBlockRef.Rotation = postReference.Rotation;
            // Ready jig and place it on current position of sign
            CustomJig.AddSignJig jig = new CustomJig.AddSignJig(signBlockRef, postReference, tr, attributeReferenceMapping);

            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set sign position");
            }

            CommandUtilites.PutOnLayer(signBlockRef, Settings.Default.SignLayer, tr);
            CommandUtilites.AddXrecord(signBlockRef, Constants.TypeIdentifierKey, Constants.SignCategories[signItem.Category].Identifer, tr);
            // The line runs from the post position to the sign position, and the stack base lookup
            // relies on that.
            SignCommandUtilites.CreateSignConnectionLine(postReference.Position, signBlockRef.Position, tr);

            return signBlockRef;
        }

        public static BlockReference PlaceSignUsingJig(Scale3d scaleFactors, SignItems.SignItem signItem, Transaction tr)
        {
            string name = signItem.Name;
            if (Constants.SignCategories[signItem.Category].Editable == true)
            {
                name = string.Format("{0}_{1:N}", signItem.Name, Guid.NewGuid());
            }

            var signBlockRef = CommandUtilites.ImportScaledBlock(scaleFactors, signItem.FilePath, name);
            CommandUtilites.AddEntityToCurrentSpace(signBlockRef, tr);
            // Build attribute reference mappings
            Dictionary<ObjectId, ObjectId> attributeReferenceMapping = SignCommandUtilites.BuildAttributeReferenceMap(tr, signBlockRef);
            // Ready jig and place it on current position of sign
            CustomJig.BlockReferenceJig jig = new CustomJig.BlockReferenceJig(signBlockRef, tr, attributeReferenceMapping);
            jig.PointMessage = "\nSpecify sign position";
            jig.RotateMessage = "\nSpecify sign rotation";
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set sign position");
            }
            jig.State = CustomJig.BlockReferenceJig.JigState.Rotation;
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set sign rotation");
            }
            CommandUtilites.PutOnLayer(signBlockRef, Settings.Default.SignLayer, tr);
            CommandUtilites.AddXrecord(signBlockRef, Constants.TypeIdentifierKey, Constants.SignCategories[signItem.Category].Identifer, tr);
            return signBlockRef;
        }

        public static BlockReference PlaceMarkerPostUsingJig(Scale3d scaleFactors, SignItems.SignItem signItem, Transaction tr)
        {
            string name = signItem.Name;
            if (Constants.SignCategories[signItem.Category].Editable == true)
            {
                name = string.Format("{0}_{1:N}", signItem.Name, Guid.NewGuid());
            }

            var signBlockRef = CommandUtilites.ImportScaledBlock(scaleFactors, signItem.FilePath, name);
            CommandUtilites.AddEntityToCurrentSpace(signBlockRef, tr);
            // Build attribute reference mappings
            Dictionary<ObjectId, ObjectId> attributeReferenceMapping = BuildAttributeReferenceMap(tr, signBlockRef);
            // Ready jig and place it on current position of marker post
            CustomJig.BlockReferenceJig jig = new CustomJig.BlockReferenceJig(signBlockRef, tr, attributeReferenceMapping);
            jig.PointMessage = "\nSpecify marker post position";
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set marker post position");
            }
            CommandUtilites.PutOnLayer(signBlockRef, Settings.Default.SignLayer, tr);
            CommandUtilites.AddXrecord(signBlockRef, Constants.TypeIdentifierKey, Constants.SignCategories[signItem.Category].Identifer, tr);
            return signBlockRef;
        }

        public static BlockReference PlaceSignElementUsingJig(Scale3d scaleFactors, SignItems.SignItem signElement, Transaction tr)
        {
            string name = signElement.Name;
            if (Constants.SignCategories[signElement.Category].Editable == true)
            {
                name = string.Format("{0}_{1:N}", signElement.Name, Guid.NewGuid());
            }

            var signBlockRef = CommandUtilites.ImportScaledBlock(scaleFactors, signElement.FilePath, name);
            CommandUtilites.AddEntityToCurrentSpace(signBlockRef, tr);
            // Build attribute reference mappings
            Dictionary<ObjectId, ObjectId> attributeReferenceMapping = BuildAttributeReferenceMap(tr, signBlockRef);
            // Ready jig and place it on current position of sign element
            CustomJig.BlockReferenceJig jig = new CustomJig.BlockReferenceJig(signBlockRef, tr , attributeReferenceMapping);
            jig.PointMessage = "\nSpecify sign element position";
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set sign position");
            }
            CommandUtilites.PutOnLayer(signBlockRef, Settings.Default.SignLayer, tr);
            CommandUtilites.AddXrecord(signBlockRef, Constants.TypeIdentifierKey, Constants.SignCategories[signElement.Category].Identifer, tr);
            return signBlockRef;
        }

        public static Entity PlaceTextElementUsingJig(Scale3d scaleFactors, SignItems.SignItem signElement, Transaction tr)
        {
            // Text blocks keep their library name because the block is exploded and erased after
            // placement.
            var signTextBlockRef = CommandUtilites.ImportScaledBlock(scaleFactors, signElement.FilePath, signElement.Name);
            CommandUtilites.AddEntityToCurrentSpace(signTextBlockRef, tr);
            // Build attribute reference mappings
            Dictionary<ObjectId, ObjectId> attributeReferenceMapping = BuildAttributeReferenceMap(tr, signTextBlockRef);
            CustomJig.BlockReferenceJig jig = new CustomJig.BlockReferenceJig(signTextBlockRef, tr, attributeReferenceMapping);
            jig.PointMessage = "\nSpecify text position";
            jig.RotateMessage = "\nSpecify text rotation";
            if (Active.Editor.Drag(jig).Status != PromptStatus.OK)
            {
                throw new TransactionAbortedException("Couldn't set text position");
            }

            // Explode the BlockReference to get the text entity
            DBObjectCollection explodedEntities = new DBObjectCollection();
            signTextBlockRef.Explode(explodedEntities);
            // Only the first exploded entity is kept, so a text block must have its text as its
            // first entity, and the block must not explode to nothing.
            Entity textEntity = (Entity)explodedEntities[0];
            for (int i = 1; i < explodedEntities.Count; i++)
                explodedEntities[i].Dispose();
            CommandUtilites.AddEntityToCurrentSpace(textEntity, tr);
            CommandUtilites.PutOnLayer(textEntity, Settings.Default.SignLayer, tr);
            CommandUtilites.AddXrecord(textEntity, Constants.TypeIdentifierKey, Constants.SignCategories[signElement.Category].Identifer, tr);

            // Delete the original BlockReference
            signTextBlockRef.Erase();

            return textEntity;
        }

        /// <summary>
        /// Maps each attribute reference of the block to the non-constant attribute definition with
        /// the same tag; a null block gives an empty map. The jigs use the map.
        /// </summary>
        public static Dictionary<ObjectId, ObjectId> BuildAttributeReferenceMap(Transaction tr, BlockReference blockRef)
        {
            // Dictionary to store mappings between AttributeReference ObjectIds and AttributeDefinition ObjectIds
            Dictionary<ObjectId, ObjectId> attributeReferenceMapping = new Dictionary<ObjectId, ObjectId>();

            if (blockRef == null)
            {
                return attributeReferenceMapping;
            }

            // Get the block definition for the block reference
            BlockTableRecord blockDef = (BlockTableRecord)tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead);

            // Dictionary to store attribute definitions for easy look-up by tag
            Dictionary<string, ObjectId> attributeDefinitions = new Dictionary<string, ObjectId>();

            // Loop through each entity in the block definition to find attribute definitions
            foreach (ObjectId objId in blockDef)
            {
                // Check if the entity is an attribute definition
                if (objId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(AttributeDefinition))))
                {
                    AttributeDefinition attDef = (AttributeDefinition)tr.GetObject(objId, OpenMode.ForRead);

                    // Only process non-constant attributes (editable ones)
                    if (!attDef.Constant)
                    {
                        // Map the tag to the ObjectId for fast look-up later
                        attributeDefinitions[attDef.Tag] = objId;
                    }
                }
            }

            // Now loop through each attribute reference in the block reference
            foreach (ObjectId attRefId in blockRef.AttributeCollection)
            {
                // References with no matching definition, such as constant ones, are left out of
                // the map.
                AttributeReference attRef = (AttributeReference)tr.GetObject(attRefId, OpenMode.ForRead);

                ObjectId attDefId;
                // Check if there is a matching attribute definition by tag
                if (attributeDefinitions.TryGetValue(attRef.Tag, out attDefId))
                {
                    // Map the AttributeReference ObjectId to the corresponding AttributeDefinition ObjectId
                    attributeReferenceMapping.Add(attRefId, attDefId);
                }
            }

            return attributeReferenceMapping;
        }

    }
}
