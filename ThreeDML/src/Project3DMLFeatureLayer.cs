namespace ThreeDML
{
    using System;
    using System.Collections.Generic;
    using ThreeDML.Db;

    /// <summary>
    /// This class encapsulates ELMERIO FeatureLayer functions
    /// </summary>
    public class Project3DMLFeatureLayer
    {
        private string _TableName;

        /// <summary>
        /// Gets the feature layer id for this instance of the Project3DMLFeatureLayer class
        /// </summary>
        public long Id { get; internal set; }

        /// <summary>
        /// Gets the Id of the project with which the feature layer is associated
        /// </summary>
        public long ProjectId { get; internal set; }

        /// <summary>
        /// Gets or sets the name of the feature layer
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the table name for the feature layer
        /// </summary>
        public string TableName { get; internal set; }

        /// <summary>
        /// Gets the index of the feature layer
        /// </summary>
        public long Index { get; internal set; }

        /// <summary>
        /// Gets the tolerance for the feature layer
        /// </summary>
        public double Tolerance { get; internal set; }

        /// <summary>
        /// Gets the PredictableLayerUID for the feature layer
        /// </summary>
        public string PredictableLayerUID { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the Project3DMLFeatureLayer class 
        /// </summary>
        /// <param name="projectId">Id of the project for this feature layer</param>
        public Project3DMLFeatureLayer(long projectId)
        {
            // Id -1 marks a layer that has not been saved yet; Clone resets to the same value so
            // saving the copy adds a new row instead of overwriting the source.
            this.Id = -1;
            // A fresh GUID suffix keeps each new layer's table name distinct from every other
            // layer created this way.
            this.TableName = "FeatureLayer" + Guid.NewGuid().ToString();
            this.ProjectId = projectId;
            // Index starts at -2, a value distinct from the -1 used for Id, until a stored index
            // is loaded.
            this.Index = -2;
            this.PredictableLayerUID = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the Project3DMLFeatureLayer class
        /// </summary>
        /// <param name="values">Dictionary instance to create project ELMERIO FeatureLayer object</param>
        internal Project3DMLFeatureLayer(Dictionary<string, object> values)
        {
            // Keys must match the stored column names exactly; a missing key throws
            // KeyNotFoundException and the casts to string throw on a value of another type.
            this.Id = DbAdapter.Convert<long>(values["Id"]);
            this.ProjectId = DbAdapter.Convert<long>(values["ProjectId"]);
            this.Name = (string)values["Name"];
            // The index is read from the column named "Idx", not "Index".
            this.Index = DbAdapter.Convert<long>(values["Idx"]);
            this.TableName = (string)values["TableName"];
            this.Tolerance = DbAdapter.Convert<double>(values["Tolerance"]);
            this.PredictableLayerUID = (string)values["PredictableLayerUID"];
        }

        /// <summary>
        /// Returns a new <see cref="Project3DMLFeatureLayer"/> instance with the same state as the current feaature layer
        /// </summary>
        /// <returns>Cloned <see cref="Project3DMLFeatureLayer"/> instance</returns>
        public Project3DMLFeatureLayer Clone()
        {
            // MemberwiseClone is shallow, so the copy shares the same TableName and
            // PredictableLayerUID strings; only Id is reset below.
            var ret = (Project3DMLFeatureLayer)this.MemberwiseClone();

            // Reset the Id column so that the cloned project ELMERIO does not overwrite the project it was cloned from when being saved
            ret.Id = -1;
            return ret;
        }
    }
}
