namespace ThreeDML
{
    using System;
    using System.Collections.Generic;
    using ThreeDML.FeatureLayer;

    /// <summary>
    /// Struct to contain the attribute column names and types of a FeatureLayer.
    /// </summary>
    public class Project3DMLFeatureLayerTableDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Project3DMLFeatureLayerTableDefinition"/> class.
        /// </summary>
        public Project3DMLFeatureLayerTableDefinition()
        {
            // Srid -1 and GeometryType.Unknown mean "not set yet"; callers fill these in before
            // use.
            this.GeometryType = GeometryType.Unknown;
            this.Srid = -1;
            // Starts empty so Add can be called straight away; each entry pairs a column name with
            // its CLR type.
            this.Attributes = new List<Tuple<string, Type>>();
        }

        /// <summary>
        /// The feature layer that this polygon table definition is specifying the attributes of 
        /// </summary>
        public Project3DMLFeatureLayer FeatureLayer { get; set; }

        /// <summary>
        /// The projection identifier
        /// </summary>
        public long Srid { get; set; }

        /// <summary>
        /// ColumnName, ColumnType combinations. The types should be one of 
        /// System.SByte, System.Byte, System.Int16, System.UInt16, System.Int32, System.UInt32,
        /// System.Int64, System.UInt64, System.Single, System.Double, System.Char, System.String,
        /// System.Boolean, System.Decimal, System.DateTime The DbAdaptor classes with
        /// import data will make any assumptions with interpreting these types that they deem appropriate.
        /// </summary>
        public IList<Tuple<string, Type>> Attributes { get; set; }

        /// <summary>
        /// The type of geometry stored in the table_definition
        /// </summary>
        public GeometryType GeometryType { get; set; }
    }
}
