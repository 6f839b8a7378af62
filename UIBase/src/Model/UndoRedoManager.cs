/*
 * Tracks applied operations on an undo stack and undone ones on a redo stack, each capped at 100
 * entries so the oldest drop out silently. Do sends a new operation through the redo path so it
 * lands on the undo stack, then empties the redo stack. Undo and Redo move one operation between
 * the stacks and raise StateChanged on success; on failure they push it back where it came from
 * and log the error. Clear builds both stacks and must run in the constructor before anything
 * reads them.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UIBase.Properties;

namespace UIBase.Model
{
    public class UndoRedoManager<T> : IUndoRedoManager<T>, IUndoRedoState where T : IUIModelBase
    {
        private static log4net.ILog logger = Logger.CreateLoggerForCurrentClass();

        private static readonly int UndoLimit = 100;

        private LimitedStack<UndoRedoOperation<T>> UndoStack { get; set; }

        private LimitedStack<UndoRedoOperation<T>> RedoStack { get; set; }

        public bool CanUndo
        {
            get
            {
                return this.UndoStack.Count > 0;
            }
        }

        public bool CanRedo
        {
            get
            {
                return this.RedoStack.Count > 0;
            }
        }

        public event System.Action StateChanged = () => { };

        public UndoRedoManager()
        {
            this.Clear();
        }

        public void Undo()
        {
            if (this.CanUndo)
            {
                var operation = this.UndoStack.Pop();
                try
                {
                    operation.Undo();
                    this.RedoStack.Push(operation);
                    this.StateChanged();
                }
                catch (Exception ex)
                {
                    // Pushing the operation back leaves the stacks as they were before the call,
                    // so the next Undo tries the same operation again.
                    this.UndoStack.Push(operation);
                    logger.Error(string.Format(CultureInfo.CurrentCulture, Resources.UndoFail, operation.Name), ex);
                }
            }
        }

        public void Redo()
        {
            Redo(false);
        }

        private void Redo(bool failOnError)
        {
            if (this.CanRedo)
            {
                var operation = this.RedoStack.Pop();
                try
                {
                    operation.Redo();
                    this.UndoStack.Push(operation);
                    this.StateChanged();
                }
                catch (Exception ex)
                {
                    if (failOnError)
                    {
                        logger.ErrorNoSL("Unexpected error in Redo", ex);
                        // Only Do passes true. The popped operation is not pushed back, and Do's
                        // Clear is skipped by the rethrow, so the redo stack keeps what it held
                        // before Do and the undo stack is unchanged.
                        throw;
                    }
                    else
                    {
                        this.RedoStack.Push(operation);
                        logger.Error(string.Format(CultureInfo.CurrentCulture, Resources.RedoFail, operation.Name), ex);
                    }
                }
            }
        }

        public void Do(UndoRedoOperation<T> operation)
        {
            this.RedoStack.Push(operation);
            this.Redo(true);
            // Clearing drops every previously undone operation, so CanRedo is false after a
            // successful Do.
            this.RedoStack.Clear();
        }

        public void Undo(int count)
        {
            // Undo does nothing once the stack is empty, so a count larger than the stack stops
            // having effect; a failing operation stays on top and is retried for the remaining
            // steps.
            for (int i = 0; i < count; i++)
            {
                this.Undo();
            }
        }

        public void Redo(int count)
        {
            for (int i = 0; i < count; i++)
            {
                this.Redo();
            }
        }

        public IEnumerable<string> UndoOperations
        {
            get { return this.UndoStack.Select(o => o.Name); }
        }

        public IEnumerable<string> RedoOperations
        {
            get { return this.RedoStack.Select(o => o.Name); }
        }

        public void Clear()
        {
            this.UndoStack = new LimitedStack<UndoRedoOperation<T>>(UndoLimit);
            this.RedoStack = new LimitedStack<UndoRedoOperation<T>>(UndoLimit);
            this.StateChanged();
        }

        public void ResetStoredModelState()
        {
            // Each operation then restores IsDirty as true on Undo, so undoing past this point
            // leaves the model dirty.
            this.UndoStack.ForEach(op => { op.ResetStoredModelState(); });
            this.RedoStack.ForEach(op => { op.ResetStoredModelState(); });
        }
    }
}
