// Stands in for AutoCAD's .NET API (Document, DocumentLock, DocumentCollection): the open drawings.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }

        /// <summary>Command lines sent by SendStringToExecute; the host runs them after the current command.</summary>
        public Queue<string> QueuedCommands { get; } = new Queue<string>();

        public DocumentLock LockDocument() => new DocumentLock();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            QueuedCommands.Enqueue(command);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public class DocumentCollection
    {
        private Document active;
        private int untitled;

        internal DocumentCollection() { }

        /// <summary>The current drawing; making a drawing current also makes its database the working one.</summary>
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }

        /// <summary>Opens a drawing file and makes it current.</summary>
        public Document Open(string fileName)
        {
            return MdiActiveDocument = new Document(Read(fileName), Path.GetFullPath(fileName));
        }

        /// <summary>Makes a new drawing current: an empty one, or a copy of the template when one is named.</summary>
        public Document Add(string templateFileName)
        {
            Database database = string.IsNullOrEmpty(templateFileName) ? new Database(true, true) : Read(templateFileName);
            return MdiActiveDocument = new Document(database, "Drawing" + ++untitled + ".dwg");
        }

        private static Database Read(string fileName)
        {
            var database = new Database(false, true);
            database.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, false, null);
            return database;
        }
    }
}
