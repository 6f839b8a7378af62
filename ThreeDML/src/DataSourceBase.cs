using UIBase;

namespace ThreeDML
{
    public class DataSourceBase
    {
        [ObjectHash("Path")]
        public string Path { get; set; }

        [ObjectHash("Projection")]
        public Projection Projection { get; set; }

        /// <summary>
        /// Subclasses assign Path and Projection themselves; this constructor leaves both null.
        /// </summary>
        public DataSourceBase()
        {

        }
    }

    public class DataSourceClassification : DataSourceBase
    {
        [ObjectHash("Title")]
        public string Title { get; set; }

        [ObjectHash("Tolerance")]
        public double Tolerance { get; set; }

        /// <summary>
        /// Tolerance defaults to 0, and arguments are stored as given, so a null title, path or
        /// projection stays null, unlike in DataSourceModels.
        /// </summary>
        public DataSourceClassification(string title, string path, Projection projection, double tolerance = 0)
        {
            Title = title;
            Path = path;
            Tolerance = tolerance;
            Projection = projection;
        }
    }

    public class DataSourceMesh : DataSourceBase
    {
        public string Title { get; set; }

        public DataSourceMesh(string path, string title, Projection projection)
        {
            Path = path;
            Title = title;
            Projection = projection;
        }
    }
}
