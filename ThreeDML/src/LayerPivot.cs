namespace ThreeDML
{
    /// <summary>
    /// Where a layer's local coordinates are placed: a WKT and an optional origin and height.
    /// </summary>
    public struct LayerPivot
    {
        public string WKT { get; set; }

        public double? X { get; set; }

        public double? Y { get; set; }

        public double? Height { get; set; }
    }
}
