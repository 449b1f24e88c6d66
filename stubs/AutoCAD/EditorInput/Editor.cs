// Stands in for AutoCAD's .NET API (Editor): the command line, answered on Console.In and written to Console.Out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Every prompt writes its message and reads one line from Console.In (looked up each time, so
    /// tests can swap it). Enter is an empty line; "cancel" or the end of input is Esc.
    /// </summary>
    public class Editor
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private ObjectId[] implied = new ObjectId[0];

        internal Editor(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => Console.Out.Write(message);

        public void WriteMessage(string message, params object[] parameter) => Console.Out.Write(string.Format(message, parameter));

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options) => AskPoint(options.Message, options.AllowNone);

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string defaultText = options.HasDefault ? options.DefaultValue.ToString(Invariant) : null;
            while (true)
            {
                string answer = Ask(WithDefault(options.Message, defaultText));
                if (answer == null)
                    return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (answer.Length == 0)
                {
                    if (options.HasDefault)
                        return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                    if (options.AllowNone)
                        return new PromptDoubleResult(PromptStatus.None, 0);
                    continue;
                }
                if (!double.TryParse(answer, NumberStyles.Float, Invariant, out double value))
                    WriteMessage("\nRequires numeric value.");
                else if (value == 0 && !options.AllowZero)
                    WriteMessage("\nValue must be nonzero.");
                else if (value < 0 && !options.AllowNegative)
                    WriteMessage("\nValue must be positive.");
                else
                    return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }

        /// <summary>Takes a keyword or a prefix of one, in any case; the result is the keyword as declared.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            KeywordCollection keywords = options.Keywords;
            while (true)
            {
                string answer = Ask(WithDefault(options.Message, keywords.Default));
                if (answer == null)
                    return new PromptResult(PromptStatus.Cancel);
                if (answer.Length == 0)
                {
                    if (!string.IsNullOrEmpty(keywords.Default))
                        return new PromptResult(PromptStatus.OK, keywords.Default);
                    if (options.AllowNone)
                        return new PromptResult(PromptStatus.None);
                    continue;
                }
                string keyword = keywords.Match(answer);
                if (keyword != null)
                    return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            string answer = Ask(options.Message);
            if (answer == null)
                return new PromptResult(PromptStatus.Cancel);
            // Without AllowSpaces a space ends the answer, as Enter does.
            if (!options.AllowSpaces && answer.IndexOf(' ') >= 0)
                answer = answer.Substring(0, answer.IndexOf(' '));
            return new PromptResult(PromptStatus.OK, answer);
        }

        /// <summary>Picks an entity by its handle (hex); one whose class isn't allowed is refused with the reject message.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string answer = Ask(options.Message);
                if (answer == null)
                    return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                if (answer.Length == 0)
                {
                    if (options.AllowNone)
                        return new PromptEntityResult(PromptStatus.None, ObjectId.Null);
                    continue;
                }
                ObjectId id = FindEntity(answer);
                if (id.IsNull)
                    WriteMessage("\n*Invalid selection*");
                else if (!options.Allows(id.ObjectClass))
                    WriteMessage(options.RejectMessage ?? "\n*Invalid selection*");
                else
                    return new PromptEntityResult(PromptStatus.OK, id);
            }
        }

        /// <summary>
        /// Selects by handles (separated by spaces or commas) or "all" (every entity of model space),
        /// keeping those whose DXF name the filter's group 0 lists.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string answer = Ask(options.MessageForAdding ?? "\nSelect objects: ");
            if (answer == null)
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            if (answer.Equals("all", StringComparison.OrdinalIgnoreCase))
                ids.AddRange(ModelSpaceEntities());
            else
            {
                foreach (string handle in answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ObjectId id = FindEntity(handle);
                    if (id.IsNull)
                        WriteMessage("\n{0}: *Invalid selection*", handle);
                    else if (options.AllowDuplicates || !ids.Contains(id))
                        ids.Add(id);
                }
            }
            string[] dxfNames = filter?.DxfNames();
            if (dxfNames != null)
                ids.RemoveAll(id => !dxfNames.Contains(id.ObjectClass.DxfName, StringComparer.OrdinalIgnoreCase));
            if (options.SingleOnly && ids.Count > 1)
                ids.RemoveRange(1, ids.Count - 1);
            WriteMessage("\n{0} found", ids.Count);
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>The set left by SetImpliedSelection (the pickfirst set); Error when it is empty.</summary>
        public PromptSelectionResult SelectImplied()
        {
            return implied.Length == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(implied));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            implied = (ObjectId[])selectedObjects.Clone();
        }

        /// <summary>
        /// Runs the jig's Sampler once on the typed value, then lets the jig bring its entity up to
        /// date (Update, or WorldDraw for a DrawJig). NoChange counts as a finished drag too.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            if (jig.Sample(new JigPrompts(this)) == SamplerStatus.Cancel)
                return new PromptResult(PromptStatus.Cancel);
            jig.Apply();
            return new PromptResult(PromptStatus.OK);
        }

        internal PromptPointResult AskPoint(string message, bool allowNone)
        {
            while (true)
            {
                string answer = Ask(message);
                if (answer == null)
                    return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (answer.Length == 0)
                {
                    if (allowNone)
                        return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                    continue;
                }
                if (TryPoint(answer, out Point3d point))
                    return new PromptPointResult(PromptStatus.OK, point);
                WriteMessage("\nInvalid point.");
            }
        }

        /// <summary>An angle typed in degrees, or a point giving the angle from the base point; in radians.</summary>
        internal PromptDoubleResult AskAngle(JigPromptGeometryOptions options)
        {
            while (true)
            {
                string answer = Ask(options.Message);
                if (answer == null)
                    return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (TryPoint(answer, out Point3d point))
                {
                    Point3d from = options.UseBasePoint ? options.BasePoint : Point3d.Origin;
                    double angle = Math.Atan2(point.Y - from.Y, point.X - from.X);
                    return new PromptDoubleResult(PromptStatus.OK, angle < 0 ? angle + 2 * Math.PI : angle);
                }
                if (double.TryParse(answer, NumberStyles.Float, Invariant, out double degrees))
                    return new PromptDoubleResult(PromptStatus.OK, degrees * Math.PI / 180);
                if (answer.Length > 0)
                    WriteMessage("\nRequires valid numeric angle or second point.");
            }
        }

        /// <summary>Writes the prompt and reads the answer: null for Esc, "" for Enter.</summary>
        private static string Ask(string prompt)
        {
            Console.Out.Write(prompt);
            string line = Console.In.ReadLine();
            // Piped answers are echoed so the transcript reads like a session; the next message starts a new line.
            if (line != null && Console.IsInputRedirected)
                Console.Out.Write(line);
            if (line == null || line.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase))
            {
                Console.Out.Write("\n*Cancel*");
                return null;
            }
            return line.Trim();
        }

        /// <summary>"Specify width: " with default 1 becomes "Specify width <1>: ".</summary>
        private static string WithDefault(string message, string defaultText)
        {
            if (string.IsNullOrEmpty(defaultText))
                return message;
            string text = message.TrimEnd();
            if (text.EndsWith(":"))
                text = text.Substring(0, text.Length - 1).TrimEnd();
            return text + " <" + defaultText + ">: ";
        }

        private static bool TryPoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            string[] parts = text.Split(',');
            var xyz = new double[3];
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, Invariant, out xyz[i]))
                    return false;
            }
            point = new Point3d(xyz[0], xyz[1], xyz[2]);
            return true;
        }

        /// <summary>The entity with this hex handle, or ObjectId.Null when there is none.</summary>
        private ObjectId FindEntity(string hexHandle)
        {
            try
            {
                ObjectId id = Document.Database.GetObjectId(false, new Handle(Convert.ToInt64(hexHandle, 16)), 0);
                if (id.IsValid && !id.IsErased && id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity))))
                    return id;
            }
            catch (System.Exception)
            {
                // not a handle, or no object has it
            }
            return ObjectId.Null;
        }

        private List<ObjectId> ModelSpaceEntities()
        {
            Database database = Document.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                return modelSpace.Cast<ObjectId>().Where(id => !id.IsErased).ToList();
            }
        }
    }
}
