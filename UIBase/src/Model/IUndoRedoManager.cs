namespace UIBase.Model
{
    using System.Collections.Generic;

    public interface IUndoRedoState
    {
        bool CanUndo { get; }

        bool CanRedo { get; }

        IEnumerable<string> UndoOperations { get; }

        IEnumerable<string> RedoOperations { get; }

        /// <summary>
        /// Raised when the other members may return different values.
        /// </summary>
        event System.Action StateChanged;
    }

    public interface IUndoRedoManager<T> where T : IUIModelBase
    {
        void Do(UndoRedoOperation<T> operation);

        void Undo();

        void Redo();

        void Undo(int count);

        void Redo(int count);

        void Clear();

        void ResetStoredModelState();
    }
}
