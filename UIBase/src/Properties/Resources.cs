namespace UIBase.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// UIBase's messages, read from Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("UIBase.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        internal static string UndoFail
        {
            get { return resourceManager.GetString("UndoFail", Culture); }
        }

        internal static string RedoFail
        {
            get { return resourceManager.GetString("RedoFail", Culture); }
        }
    }
}
