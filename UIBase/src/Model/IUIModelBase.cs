namespace UIBase.Model
{
    /// <summary>
    /// The constraint that undo-redo managers place on their model type.
    /// </summary>
    public interface IUIModelBase
    {
        bool IsDirty { get; set; }
    }
}
