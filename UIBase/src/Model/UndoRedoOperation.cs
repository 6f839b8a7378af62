/*
 * Wraps one reversible change to a model and records the model's IsDirty flag at construction.
 * Undo runs the subclass's UndoCore and then restores that flag, while Redo runs RedoCore and then
 * marks the model dirty.
 */
namespace UIBase.Model
{
    public abstract class UndoRedoOperation<T> where T : IUIModelBase
    {
        private bool ModelState { get; set; }

        protected T Model { get; set; }

        public void Undo()
        {
            UndoCore();
            T model = this.Model;
            model.IsDirty = this.ModelState;
        }

        protected abstract void UndoCore();

        public void Redo()
        {
            RedoCore();
            T model = this.Model;
            model.IsDirty = true;
        }

        protected abstract void RedoCore();

        public virtual string Name { get; protected set; }

        public UndoRedoOperation(T model)
        {
            this.Model = model;
            this.ModelState = model.IsDirty;
        }

        internal void ResetStoredModelState()
        {
            // After this, Undo leaves the model dirty instead of restoring the captured flag.
            this.ModelState = true;
        }
    }
}
