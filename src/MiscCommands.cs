/*
 * Commands that open the help window, show the license dialog and place a cut-line block.
 * CD_CutLine reads the block definition from a DWG in the configured sign folder and copies it
 * into the current drawing with GetInternalBlockDefinition. It scales a reference from metres to
 * the current space's units, then drags it twice with a jig, first for position and then for
 * rotation. The reference is added to the current space only if both prompts return OK; otherwise
 * it is disposed. All of this happens inside one locked transaction.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadDash.Properties;

namespace CadDash
{
	public class MiscCommands
	{
		/// <summary>
		/// Static, so it is shared across command calls and only one help window stays open; the
		/// Closed handler below clears it.
		/// </summary>
		private static HelpWindow _helpWindowInstance;

		[CommandMethod("CD_Help")]
		public void ShowGeneralHelp()
		{
			if (_helpWindowInstance != null && _helpWindowInstance.IsLoaded)
			{
				_helpWindowInstance.Activate();
				return;
			}
			// Because the field is reset when the window closes, the next CD_Help call creates a
			// fresh window instead of activating a closed one.
			_helpWindowInstance = new HelpWindow();
			_helpWindowInstance.Closed += delegate
			{
				_helpWindowInstance = null;
			};
			Application.ShowModelessWindow(_helpWindowInstance);
		}

		[CommandMethod("CD_License")]
		public void ShowLicenseDialogCommand()
		{
			PluginInitializer.ShowLicenseDialog();
		}

		[CommandMethod("CD_CutLine")]
		public static void CutLine()
		{
			Active.UsingLockedTransaction(delegate(Transaction tr)
			{
				string streetSignFilePath = Settings.Default.StreetSignFilePath;
				if (string.IsNullOrEmpty(streetSignFilePath))
				{
					// Throwing here ends the command before any DWG file is read.
					throw new TransactionAbortedException("StreetSignFilePath setting is not configured");
				}
				string sourcePath = Path.Combine(streetSignFilePath, "lõikejoon_dünaamiline.dwg");
				string internalBlockName = "loikejoon";
				ObjectId internalBlockDefinition = GetInternalBlockDefinition(Active.Database, sourcePath, internalBlockName);
				BlockReference blockReference = new BlockReference(Point3d.Origin, internalBlockDefinition);
				int sourceUnits = (int)UnitsValue.Meters;
				int targetUnits;
				// Inside the block editor, the target units come from the block being edited. If
				// the current space cannot be read as a block record, the drawing's INSUNITS is
				// used instead.
				if ((short)Application.GetSystemVariable("BLOCKEDITOR") == 1)
				{
					ObjectId currentSpaceId = Active.Database.CurrentSpaceId;
					BlockTableRecord blockTableRecord = tr.GetObject(currentSpaceId, OpenMode.ForRead) as BlockTableRecord;
					targetUnits = (blockTableRecord != null) ? (short)blockTableRecord.Units : (short)Active.Database.Insunits;
				}
				else
				{
					targetUnits = (short)Active.Database.Insunits;
				}
				double scale = InsUnitsScale.Get(sourceUnits, targetUnits);
				blockReference.ScaleFactors = new Scale3d(scale, scale, scale);
				CustomJig.BlockReferenceJig blockReferenceJig = new CustomJig.BlockReferenceJig(blockReference, tr, null);
				blockReferenceJig.PointMessage = "\nSpecify line position";
				blockReferenceJig.RotateMessage = "\nSpecify line rotation";
				PromptResult promptResult = Active.Editor.Drag(blockReferenceJig);
				if (promptResult.Status != PromptStatus.OK)
				{
					// The reference was never added to the database, so it is disposed here.
					blockReference.Dispose();
					return;
				}
				// The second drag reuses the same jig and reference, now switched to rotation
				// mode.
				blockReferenceJig.State = CustomJig.BlockReferenceJig.JigState.Rotation;
				promptResult = Active.Editor.Drag(blockReferenceJig);
				if (promptResult.Status == PromptStatus.OK)
				{
					CommandUtilites.AddEntityToCurrentSpace(blockReference, tr);
				}
				else
				{
					blockReference.Dispose();
				}
			});
		}

		/// <summary>
		/// Opens the source DWG in memory without a document and clones the named block record into
		/// destDb's block table. Because of DuplicateRecordCloning.Replace, a block of the same
		/// name already in destDb is replaced by the source definition. Throws if the source has no
		/// such block. The source database and its transaction are disposed when the method
		/// returns.
		/// </summary>
		public static ObjectId GetInternalBlockDefinition(Database destDb, string sourcePath, string internalBlockName)
		{
			using Database database = new Database(false, true);
			database.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, allowCPConversion: true, "");
			using Transaction transaction = database.TransactionManager.StartTransaction();
			BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
			if (blockTable.Has(internalBlockName))
			{
				ObjectIdCollection objectIdCollection = new ObjectIdCollection();
				objectIdCollection.Add(blockTable[internalBlockName]);
				IdMapping idMapping = new IdMapping();
				database.WblockCloneObjects(objectIdCollection, destDb.BlockTableId, idMapping, DuplicateRecordCloning.Replace, false);
				// The mapping turns the source record's id into the id of its copy in destDb.
				return idMapping[blockTable[internalBlockName]].Value;
			}
			throw new TransactionAbortedException("Block '" + internalBlockName + "' not found in source DWG.");
		}
	}
}
