namespace ThreeDML
{
    using System;
    using System.Collections.Generic;
    using ThreeDML.Db;
    using UIBase;

    /// <summary>
    /// A project of a 3DML store: a row of ThreeDML_Projects. Id -1 marks a project that has not been
    /// stored yet.
    /// </summary>
    public class Project3DML
    {
        public long Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Prefix of the project's tables (column Prefix).
        /// </summary>
        public string TablePrefix { get; set; }

        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MinZ { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        public double MaxZ { get; set; }

        public double BestResolution { get; set; }

        public double WorstResolution { get; set; }

        /// <summary>
        /// The best resolution the sources allow; not stored.
        /// </summary>
        public double MaxBestResolution { get; set; }

        public Projection Projection { get; set; }

        public int Version { get; set; }

        public Guid Guid { get; set; }

        public string Tags { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Hash of the settings the project was built with, compared when a build resumes.
        /// </summary>
        public string CheckSum { get; set; }

        public string EngineVersion { get; set; }

        public long StartMeshIndexId { get; set; }

        public Project3DMLState State { get; set; }

        /// <summary>
        /// The projection's WKT with its vertical part.
        /// </summary>
        public string WKTFull { get; set; }

        public Project3DML()
        {
            Id = -1;
            Name = string.Empty;
            TablePrefix = string.Empty;
            Projection = Projection.Unknown;
            Tags = string.Empty;
            Description = string.Empty;
            CheckSum = string.Empty;
            EngineVersion = string.Empty;
            State = Project3DMLState.Created;
        }

        /// <summary>
        /// A project from a row of ThreeDML_Projects, or from the fewer values an SFS capabilities
        /// document gives.
        /// </summary>
        internal Project3DML(Dictionary<string, object> values)
            : this()
        {
            Id = DbAdapter.Convert<long>(values["Id"]);
            Name = (string)values["Name"];
            TablePrefix = (string)values["Prefix"];
            MinX = DbAdapter.Convert<double>(values["MinX"]);
            MinY = DbAdapter.Convert<double>(values["MinY"]);
            MinZ = DbAdapter.Convert<double>(values["MinZ"]);
            MaxX = DbAdapter.Convert<double>(values["MaxX"]);
            MaxY = DbAdapter.Convert<double>(values["MaxY"]);
            MaxZ = DbAdapter.Convert<double>(values["MaxZ"]);
            BestResolution = DbAdapter.Convert<double>(values["BestResolution"]);
            WorstResolution = DbAdapter.Convert<double>(values["WorstResolution"]);
            Projection = new Projection((string)values["Projection"]);
            Version = DbAdapter.Convert<int>(values["Version"]);
            Guid = values["GUID"] is Guid guid ? guid : Guid.Parse(values["GUID"].ToString());
            Tags = (string)values["Tags"];
            Description = (string)values["Description"];
            StartMeshIndexId = DbAdapter.Convert<long>(values["StartMeshIndexId"]);
            State = (Project3DMLState)DbAdapter.Convert<int>(values["State"]);
            CheckSum = (string)values["CheckSum"];
            if (values.TryGetValue("EngineVersion", out object engineVersion) && engineVersion != DBNull.Value)
            {
                EngineVersion = (string)engineVersion;
            }
            if (values.TryGetValue("WKTFull", out object wktFull) && wktFull != DBNull.Value)
            {
                WKTFull = (string)wktFull;
            }
        }

        /// <summary>
        /// A copy to store elsewhere: Id -1, so saving it adds a new project.
        /// </summary>
        public Project3DML Clone()
        {
            var result = (Project3DML)MemberwiseClone();
            result.Id = -1;
            return result;
        }
    }
}
