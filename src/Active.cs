/*
 * Gives static shortcuts to the active document, its editor and its database, and runs caller work
 * inside a transaction. The transaction commits only when the action returns normally. Any
 * exception is printed on the command line and not rethrown. The locked variant holds a document
 * lock for the whole transaction.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace CadDash
{
    public static class Active
    {
        /// <summary>
        /// Each access reads the current active document again, so Editor and Database follow
        /// whichever drawing is active at call time.
        /// </summary>
        public static Document Document => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        public static Editor Editor => Document.Editor;
        public static Database Database => Document.Database;

        public static void WriteMessage(string message)
        {
            Editor.WriteMessage(message);
        }

        public static void WriteMessage(string message, params object[] parameter)
        {
            Editor.WriteMessage(message, parameter);
        }

        public static void UsingTransaction(Action<Transaction> action)
        {
            using (Transaction transaction = Database.TransactionManager.StartTransaction())
            {
                try
                {
                    action(transaction);
                    // Commit is reached only if the action returns; otherwise the using block
                    // disposes the uncommitted transaction, which discards its changes.
                    transaction.Commit();
                }
                catch (TransactionAbortedException abortedExc)
                {
                    // An abort without a message ends silently; only the generic failure path
                    // always prints.
                    if (abortedExc.HasMessage)
                        WriteMessage("\nAborted: {0}", abortedExc.Message);
                }
                catch (Exception ex)
                {
                    WriteMessage("\nTransaction failed: {0} ", ex.Message);
                }
            }
        }

        public static void UsingLockedTransaction(Action<Transaction> action)
        {
            using (Document.LockDocument())
            UsingTransaction(action);
        }
    }
}
