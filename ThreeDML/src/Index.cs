namespace ThreeDML
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ThreeDML.Db;
    using UIBase;

    /// <summary>
    /// A node of a 3DML LOD tree: a row of the project's _Index table. Axes: X east, Y up, Z north.
    /// Indexes are compared by reference.
    /// </summary>
    public class Index
    {
        /// <summary>
        /// Metres per degree along a meridian, and along the equator.
        /// </summary>
        private const double Earth_ll_factor = 111319.49079327358;

        public long Id { get; set; }

        /// <summary>
        /// The mini-tree holding the index; -1 while it is in none.
        /// </summary>
        public long TreeId { get; set; }

        /// <summary>
        /// -1 for a root, -2 for a mini-tree (city) root, -3 for a disconnected node.
        /// </summary>
        public long ParentId { get; set; }

        public long MeshId { get; set; }

        public double Resolution { get; set; }

        public double CenterX { get; set; }

        public double CenterY { get; set; }

        public double CenterZ { get; set; }

        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MinZ { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        public double MaxZ { get; set; }

        private double _minRange;

        /// <summary>
        /// The viewing distance from which the node is shown. Resolution = 2 * Radius / MinRange, so a
        /// node given no MinRange takes the one its resolution implies.
        /// </summary>
        public double MinRange
        {
            get { return _minRange != 0 || Resolution <= 0 ? _minRange : 2 * Radius / Resolution; }
            set { _minRange = value; }
        }

        public long MeshSize { get; set; }

        public MeshSource Source { get; set; }

        public string PredictableLayerUID { get; set; }

        public string PredictableItemUID { get; set; }

        public Projection Projection { get; set; }

        public bool Skip { get; set; }

        public bool IsLast { get; set; }

        public string MeshPath { get; set; }

        /// <summary>
        /// The footprint of a model as WKB, when the engine computed one.
        /// </summary>
        public byte[] CalculatedBBoxWKB { get; set; }

        public List<MeshClassification> Classification { get; set; }

        public double Yaw { get; set; }

        public double Pitch { get; set; }

        public double Roll { get; set; }

        public double ScaleX { get; set; }

        public double ScaleY { get; set; }

        public double ScaleZ { get; set; }

        public Index()
        {
            Id = -1;
            TreeId = -1;
            ParentId = -1;
            MeshId = -1;
            PredictableLayerUID = string.Empty;
            PredictableItemUID = string.Empty;
            Classification = new List<MeshClassification>();
            ScaleX = ScaleY = ScaleZ = 1;
        }

        /// <summary>
        /// An index from a row of the _Index table. Radius and the Radius* offsets are not read: they
        /// follow from the box and the centre.
        /// </summary>
        internal Index(Dictionary<string, object> values, Projection projection)
            : this()
        {
            Id = DbAdapter.Convert<long>(values["Id"]);
            TreeId = DbAdapter.Convert<long>(values["TreeId"]);
            ParentId = DbAdapter.Convert<long>(values["ParentId"]);
            MeshId = DbAdapter.Convert<long>(values["MeshId"]);
            Resolution = DbAdapter.Convert<double>(values["Resolution"]);
            CenterX = DbAdapter.Convert<double>(values["CenterX"]);
            CenterY = DbAdapter.Convert<double>(values["CenterY"]);
            CenterZ = DbAdapter.Convert<double>(values["CenterZ"]);
            MinX = DbAdapter.Convert<double>(values["MinX"]);
            MinY = DbAdapter.Convert<double>(values["MinY"]);
            MinZ = DbAdapter.Convert<double>(values["MinZ"]);
            MaxX = DbAdapter.Convert<double>(values["MaxX"]);
            MaxY = DbAdapter.Convert<double>(values["MaxY"]);
            MaxZ = DbAdapter.Convert<double>(values["MaxZ"]);
            MinRange = DbAdapter.Convert<double>(values["MinRange"]);
            MeshSize = DbAdapter.Convert<long>(values["MeshSize"]);
            Source = (MeshSource)DbAdapter.Convert<int>(values["Source"]);
            PredictableLayerUID = DbAdapter.Convert<string>(values["PredictableLayerUID"]) ?? string.Empty;
            PredictableItemUID = DbAdapter.Convert<string>(values["PredictableItemUID"]) ?? string.Empty;
            Projection = projection;
        }

        /// <summary>
        /// Metres per projection unit along X (east); for a geographic projection it depends on the
        /// latitude of the centre.
        /// </summary>
        public double UppToMeterRatioX
        {
            get
            {
                if (IsPlanar)
                {
                    return 1;
                }
                double latitudeRad = Math.Max(-89.999999, Math.Min(CenterZ, 89.999999)) * Math.PI / 180;
                return (Math.Cos(latitudeRad) * Earth_ll_factor) /
                    Math.Sqrt(1 - 0.00669437999014133 * Math.Sin(latitudeRad) * Math.Sin(latitudeRad));
            }
        }

        /// <summary>
        /// Metres per unit along Y, the height, which is always in metres.
        /// </summary>
        public double UppToMeterRatioY
        {
            get { return 1; }
        }

        /// <summary>
        /// Metres per projection unit along Z (north).
        /// </summary>
        public double UppToMeterRatioZ
        {
            get { return IsPlanar ? 1 : Earth_ll_factor; }
        }

        private bool IsPlanar
        {
            get { return Projection == null || Projection.IsPlanar(); }
        }

        public double RadiusMinX => (MinX - CenterX) * UppToMeterRatioX;

        public double RadiusMaxX => (MaxX - CenterX) * UppToMeterRatioX;

        public double RadiusMinY => (MinY - CenterY) * UppToMeterRatioY;

        public double RadiusMaxY => (MaxY - CenterY) * UppToMeterRatioY;

        public double RadiusMinZ => (MinZ - CenterZ) * UppToMeterRatioZ;

        public double RadiusMaxZ => (MaxZ - CenterZ) * UppToMeterRatioZ;

        /// <summary>
        /// Half the diagonal of the box, in metres.
        /// </summary>
        public double Radius
        {
            get
            {
                double x = RadiusMaxX - RadiusMinX, y = RadiusMaxY - RadiusMinY, z = RadiusMaxZ - RadiusMinZ;
                return Math.Sqrt(x * x + y * y + z * z) / 2;
            }
        }

        public Index Clone()
        {
            var result = (Index)MemberwiseClone();
            result.Classification = new List<MeshClassification>(Classification);
            return result;
        }

        /// <summary>
        /// A new index (Id -1) whose box holds the boxes of all the given indexes, centred in it.
        /// </summary>
        public static Index FromIndexes(IEnumerable<Index> indexes)
        {
            var list = indexes.ToList();
            var result = new Index
            {
                Projection = list.First().Projection,
                MinX = list.Min(i => i.MinX),
                MinY = list.Min(i => i.MinY),
                MinZ = list.Min(i => i.MinZ),
                MaxX = list.Max(i => i.MaxX),
                MaxY = list.Max(i => i.MaxY),
                MaxZ = list.Max(i => i.MaxZ),
            };
            result.CenterX = (result.MinX + result.MaxX) / 2;
            result.CenterY = (result.MinY + result.MaxY) / 2;
            result.CenterZ = (result.MinZ + result.MaxZ) / 2;
            return result;
        }

        public Box3D ToBox3D()
        {
            return new Box3D { MinX = MinX, MinY = MinY, MinZ = MinZ, MaxX = MaxX, MaxY = MaxY, MaxZ = MaxZ };
        }
    }
}
