using System;
using System.Linq;
using UIBase.Model;
using Xunit;

namespace UIBase.Tests
{
    public class UndoRedoTests
    {
        private class Document : IUIModelBase
        {
            public bool IsDirty { get; set; }
            public string Text = "";
        }

        private class Append : UndoRedoOperation<Document>
        {
            private readonly string _part;
            public bool Fail;

            public Append(Document doc, string part) : base(doc)
            {
                _part = part;
                Name = "Append " + part;
            }

            protected override void RedoCore()
            {
                if (Fail) throw new InvalidOperationException("redo");
                Model.Text += _part;
            }

            protected override void UndoCore()
            {
                if (Fail) throw new InvalidOperationException("undo");
                // Undo cuts exactly the appended length from the end.
                Model.Text = Model.Text.Substring(0, Model.Text.Length - _part.Length);
            }
        }

        [Fact]
        public void DoUndoRedoKeepsHistoryAndDirtyFlag()
        {
            var doc = new Document();
            var manager = new UndoRedoManager<Document>();
            int changes = 0;
            manager.StateChanged += () => changes++;

            manager.Do(new Append(doc, "a"));
            manager.Do(new Append(doc, "b"));
            manager.Do(new Append(doc, "c"));
            Assert.Equal("abc", doc.Text);
            Assert.True(doc.IsDirty);
            // The undo list names operations newest first.
            Assert.Equal(new[] { "Append c", "Append b", "Append a" }, manager.UndoOperations.ToArray());

            manager.Undo(2);
            Assert.Equal("a", doc.Text);
            // The redo list names the next operation to redo first.
            Assert.Equal(new[] { "Append b", "Append c" }, manager.RedoOperations.ToArray());
            manager.Undo();
            Assert.Equal("", doc.Text);
            // Undoing back to the start restores the clean state the model had before the first
            // Do.
            Assert.False(doc.IsDirty);
            Assert.False(manager.CanUndo);

            manager.Redo(3);
            Assert.Equal("abc", doc.Text);
            Assert.True(doc.IsDirty);
            Assert.False(manager.CanRedo);
            // Every single step counts: 3 Do, then 2 + 1 undos and 3 redos, makes 9.
            Assert.Equal(9, changes);

            manager.Undo();
            manager.Do(new Append(doc, "d"));
            Assert.Equal("abd", doc.Text);
            // A new Do after an undo drops the redo history, so "c" is gone.
            Assert.False(manager.CanRedo);
        }

        [Fact]
        public void SavedModelStaysDirtyAfterUndoOnceStateIsReset()
        {
            var doc = new Document();
            var manager = new UndoRedoManager<Document>();
            manager.Do(new Append(doc, "a"));
            // Marks the model clean while it holds "a", as a save would.
            doc.IsDirty = false;
            manager.Do(new Append(doc, "b"));
            manager.Undo();
            // Undoing back to the clean point makes the model clean again.
            Assert.False(doc.IsDirty);

            manager.Redo();
            // After the reset the clean point is forgotten, so an undo leaves the model dirty.
            manager.ResetStoredModelState();
            manager.Undo();
            Assert.True(doc.IsDirty);
        }

        [Fact]
        public void FailingOperationsAreReportedOrKept()
        {
            var doc = new Document();
            var manager = new UndoRedoManager<Document>();
            // A Do whose redo throws passes the exception on and leaves both histories empty.
            Assert.Throws<InvalidOperationException>(() => manager.Do(new Append(doc, "x") { Fail = true }));
            Assert.False(manager.CanUndo);
            Assert.False(manager.CanRedo);

            var op = new Append(doc, "a");
            manager.Do(op);
            op.Fail = true;
            // A failing Undo does not throw here. The text stays, the operation stays on the undo
            // list, and nothing moves to redo.
            manager.Undo();
            Assert.Equal("a", doc.Text);
            Assert.Equal(new[] { "Append a" }, manager.UndoOperations.ToArray());
            Assert.False(manager.CanRedo);
        }
    }
}
