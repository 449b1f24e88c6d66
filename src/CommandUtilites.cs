/*
 * Helps commands bring DWG files into the active drawing as block definitions, insert scaled block
 * references with their attributes, store strings in extension dictionaries, assign layers, and
 * query selection and geometry. Most helpers take the caller's Transaction and expect to run
 * inside one, such as Active.UsingTransaction. Several throw TransactionAbortedException on bad
 * input, which that wrapper reports while rolling back. ImportScaledBlock imports a file, converts
 * between source and target insertion units, and returns an unappended reference. AddEntityToSpace
 * later appends that reference and fills in its attributes.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadDash.Licensing;

namespace CadDash
{
    internal class CommandUtilites
    {
        /// <summary>
        /// Reads whatever path DwgAssetGate returns; when that is a temporary file, it is deleted
        /// after the import, whether the import succeeds or throws, and any delete error is
        /// ignored.
        /// </summary>
        public static ObjectId ImportDWGAsset(string dwgPath, string blockName, out int sourceInsUnits)
        {
            string importablePath = DwgAssetGate.GetImportablePath(dwgPath, out bool isTemp);
            try { return ImportDWG(importablePath, blockName, out sourceInsUnits); }
            finally
            {
                if (isTemp) { try { File.Delete(importablePath); } catch { } }
            }
        }

        public static ObjectId ImportDWG(string dwgPath, string blockName, out int sourceInsUnits)
        {
            // Builds an empty database with no document attached, which ReadDwgFile then fills
            // from the file.
            using (Database sourceDb = new(false, true))
            {
                sourceDb.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndAllShare, false, null);
                sourceInsUnits = (int)sourceDb.Insunits;
                // A null blockName falls back to the file name without extension, e.g. "Stop.dwg"
                // gives "Stop".
                blockName = blockName ?? Path.GetFileNameWithoutExtension(dwgPath);
                // Copies the whole source drawing into a block definition in the active drawing
                // and returns its id; the source database is disposed on leaving the using block.
                return Active.Database.Insert(blockName, sourceDb, false);
            }
        }

        public static ObjectId ImportDWG(string dwgPath, string blockName = null)
        { return ImportDWG(dwgPath, blockName, out _); }

        public static BlockReference ImportScaledBlock(Scale3d scaleFactors, string dwgPath, string blockName = null)
        {
            ObjectId id = ImportDWGAsset(dwgPath, blockName, out int sourceInsUnits);

            // Get the block table record to check if we are in the Block Editor
            int targetInsUnits = 0;
            // BLOCKEDITOR is 1 while a block is being edited; the current space is then that
            // block, whose own Units apply instead of the drawing's INSUNITS.
            if ((short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BLOCKEDITOR") == 1)
            {
                Active.UsingLockedTransaction(tr =>
                {
                    ObjectId currentSpaceId = Active.Database.CurrentSpaceId;
                    // If opening the block table record fails, fall back to the drawing units.
                    if (tr.GetObject(currentSpaceId, OpenMode.ForRead) is BlockTableRecord blockTableRecord)
                        targetInsUnits = (short)blockTableRecord.Units;
                    else
                        targetInsUnits = (short)Active.Database.Insunits;
                });
            }
            else
            {
                // If not in the block editor we are in the model space. Get DWG units from the Drawing database
                targetInsUnits = (short)Active.Database.Insunits;
            }

            // Calculate the scale properly
            double convFactor = InsUnitsScale.Get(sourceInsUnits, targetInsUnits);
            // Every axis gets the same factor; with a factor of 1000 a scale of (1,1,1) becomes
            // (1000,1000,1000).
            Scale3d fixedScale = scaleFactors * convFactor;

            // The reference sits at the origin and belongs to no space or transaction yet; the
            // caller must append it, for example with AddEntityToSpace.
            return new BlockReference(Point3d.Origin, id) { ScaleFactors = fixedScale };
        }

        public static void AddEntityToModelSpace(Entity entity, Transaction transaction)
        {
            // Always targets model space, even while a layout or block editor space is current.
            BlockTable blockTable = transaction.GetObject(Active.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord blockTableRecordMS = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            AddEntityToSpace(entity, blockTableRecordMS.Id, transaction);
        }

        public static void AddEntityToCurrentSpace(Entity entity, Transaction transaction)
        {
            AddEntityToSpace(entity, Active.Database.CurrentSpaceId, transaction);
        }

        public static void AddEntityToSpace(Entity entity, ObjectId spaceId, Transaction transaction)
        {
            BlockTableRecord space = transaction.GetObject(spaceId, OpenMode.ForWrite) as BlockTableRecord;
            space.AppendEntity(entity);
            // The entity is appended and registered first, so a block reference is already in the
            // database when its attribute references are appended below.
            transaction.AddNewlyCreatedDBObject(entity, true);

            if (entity is BlockReference blockReference)
            {
                // Each non-constant attribute definition in the referenced block gets a matching
                // attribute reference on this insert.
                BlockTableRecord blockDefinition = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;//DWG import; same db
                List<AttributeDefinition> attributeDefinitions = GetBlockAttributeDefinitions(blockDefinition);
                AddAttributesToBlock(blockReference, attributeDefinitions, transaction);
            }
        }

        public static void AddXrecord(Entity entity, string key, string value, Transaction transaction)
        {
            // The dictionary is created on demand; CreateExtensionDictionary requires the entity
            // to be open for write.
            if (!entity.ExtensionDictionary.IsValid)
            { entity.CreateExtensionDictionary(); }

            DBDictionary entityExtensionDictionary = transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
            Xrecord record = new Xrecord() { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, value)) };
            // SetAt replaces any entry with the same key, so each key holds one value, stored as a
            // single DxfCode.Text item.
            entityExtensionDictionary.SetAt(key, record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        public static string GetXrecord(Entity entity, string key, Transaction transaction)
        {
            // A missing dictionary or key throws TransactionAbortedException, which
            // Active.UsingTransaction prints as "Aborted: …" and rolls back.
            if (!entity.ExtensionDictionary.IsValid)
            { throw new TransactionAbortedException("Entity's extension dictionary is not valid."); }

            DBDictionary entityExtensionDictionary = transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;

            if (!entityExtensionDictionary.Contains(key))
            { throw new TransactionAbortedException("Entity's extension dictionary does not contain key."); }
            Xrecord xrecord = transaction.GetObject(entityExtensionDictionary.GetAt(key), OpenMode.ForRead) as Xrecord;
            // Returns the first typed value as a string, which is the single item AddXrecord
            // writes.
            return xrecord.Data.AsArray()[0].Value.ToString();
        }

        public static List<AttributeDefinition> GetBlockAttributeDefinitions(BlockTableRecord blockDefinition)
        {
            List<AttributeDefinition> attributeList = new List<AttributeDefinition>();
            foreach (ObjectId objectId in blockDefinition)
            {
                // ObjectId.GetObject uses the top transaction, so one must be open; objects that
                // are not attribute definitions become null and are skipped.
                AttributeDefinition attrDef = objectId.GetObject(OpenMode.ForRead) as AttributeDefinition;
                // Constant attributes are skipped because their value lives in the definition and
                // needs no reference.
                if (attrDef != null && !attrDef.Constant)
                {
                    attributeList.Add(attrDef);
                }
            }
            return attributeList;
        }

        public static void AddAttributesToBlock(BlockReference blockReference, List<AttributeDefinition> attributes, Transaction transaction)
        {
            foreach (AttributeDefinition attrDef in attributes)
            {
                AttributeReference attrRef = new AttributeReference();
                // Positions the attribute through the reference's transform, so it follows the
                // insert's position, scale and rotation; the definition's default text is then
                // copied.
                attrRef.SetAttributeFromBlock(attrDef, blockReference.BlockTransform);
                attrRef.TextString = attrDef.TextString;
                blockReference.AttributeCollection.AppendAttribute(attrRef);
                transaction.AddNewlyCreatedDBObject(attrRef, true);
            }
        }

        public static void PutOnLayer(Entity entity, string layerName, Transaction tr)
        {
            // Null, empty and whitespace-only names are rejected before the layer table is
            // touched.
            if (string.IsNullOrWhiteSpace(layerName))
            { throw new TransactionAbortedException("Layer name cannot be null or empty layerName."); }

            // Open the Layer Table
            LayerTable layerTable = (LayerTable)tr.GetObject(Active.Database.LayerTableId, OpenMode.ForRead);

            // Check if the layer already exists

            if (!layerTable.Has(layerName))
            {
                // If layer doesn't exist, add new layer to Layer Table
                // Still open for write when an earlier call in this transaction added a layer.
                if (!layerTable.IsWriteEnabled) layerTable.UpgradeOpen();
                // The new layer gets default properties; only its name is set.
                LayerTableRecord layerTableRecord = new LayerTableRecord
                {
                    Name = layerName
                };
                layerTable.Add(layerTableRecord);
                tr.AddNewlyCreatedDBObject(layerTableRecord, true);
            }

            // Finally assign layer to entity
            entity.Layer = layerName;
        }

        public static HashSet<string> GetPreSelectionTypes()
        {
            HashSet<string> result = new HashSet<string>();

            // Use SelectImplied to check for pre-selection
            PromptSelectionResult impliedSelection = Active.Editor.SelectImplied();

            // Any status other than OK, such as nothing being pre-selected, yields an empty set.
            if (impliedSelection.Status == PromptStatus.OK)
            {
                // If there are pre-selected entities, add their types to the HashSet
                foreach (SelectedObject selectedObject in impliedSelection.Value)
                {
                    // Stores runtime class names such as "AcDbLine"; several objects of one type
                    // give a single entry.
                    result.Add(selectedObject.ObjectId.ObjectClass.Name);
                }
            }

            return result;
        }

        public static List<Entity> GetEntitiesTouchingBlockOrigin(BlockReference br, Transaction tr, double tolerance = 0.001)
        {
            // Tests bounding boxes, not exact geometry: with the default tolerance and origin
            // (10,5,0) the test box spans (9.999,4.999,-0.001) to (10.001,5.001,0.001), and a
            // diagonal line whose box covers that point is included even if the line passes far
            // from it.
            List<Entity> result = new List<Entity>();

            // Get the space that owns the block reference to access its entities
            BlockTableRecord ownerSpace = (BlockTableRecord)tr.GetObject(br.OwnerId, OpenMode.ForRead);

            // Get the block reference's origin point
            Point3d origin = br.Position;

            // Create a small region around the origin to check for intersections
            Extents3d originExtents = new Extents3d(
                new Point3d(origin.X - tolerance, origin.Y - tolerance, origin.Z - tolerance),
                new Point3d(origin.X + tolerance, origin.Y + tolerance, origin.Z + tolerance)
            );

            // Iterate through the entities in the owner space
            foreach (ObjectId entId in ownerSpace)
            {
                // Without this skip, the reference itself would always match, since its own bounds
                // contain its insertion point.
                if (entId == br.ObjectId) continue; // Skip checking the BlockReference itself

                Entity entity = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                // Non-entity objects in the space are skipped.
                if (entity == null) continue;

                // Get the entity's extents and check for intersection with the origin region
                // (Bounds is null for an entity without extents, such as empty text: it is skipped)
                Extents3d? extents = entity.Bounds;
                if (extents.HasValue && ExtentsIntersect(extents.Value, originExtents))
                    result.Add(entity);
            }

            return result;
        }

        public static bool ExtentsIntersect(Extents3d a, Extents3d b)
        {
            // Boxes overlap unless separated on some axis; comparisons are strict, so touching
            // boxes count, e.g. a.Max.X = 5 and b.Min.X = 5 intersect.
            return !(a.MaxPoint.X < b.MinPoint.X || a.MinPoint.X > b.MaxPoint.X ||
                     a.MaxPoint.Y < b.MinPoint.Y || a.MinPoint.Y > b.MaxPoint.Y ||
                     a.MaxPoint.Z < b.MinPoint.Z || a.MinPoint.Z > b.MaxPoint.Z);
        }

        internal static bool RequireUsable(Editor ed)
        {
            // Prints a pointer to CD_License when the license or trial is not usable; callers must
            // stop when this returns false.
            if (LicenseGateway.IsUsable)
                return true;

            ed.WriteMessage("\nThis command requires a valid license or active trial. Run CD_License to activate.\n");
            return false;
        }
    }
}
