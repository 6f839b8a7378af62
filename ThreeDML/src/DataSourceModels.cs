using UIBase;

namespace ThreeDML
{
    public class DataSourceModels : DataSourceBase
    {
        [ObjectHash("ModelProjectPath")]
        public string ModelProjectPath { get; set; }
        [ObjectHash("Model")]
        public string Model { get; private set; }
        /// <summary>
        /// Scale, rotation and offset values are kept as strings and are not parsed or checked
        /// here.
        /// </summary>
        [ObjectHash("ScaleX")]
        public string ScaleX { get; private set; }
        [ObjectHash("ScaleY")]
        public string ScaleY { get; private set; }
        [ObjectHash("ScaleZ")]
        public string ScaleZ { get; private set; }
        [ObjectHash("Yaw")]
        public string Yaw { get; private set; }
        [ObjectHash("Pitch")]
        public string Pitch { get; private set; }
        [ObjectHash("Roll")]
        public string Roll { get; private set; }
        [ObjectHash("Title")]
        public string Title { get; private set; }
        [ObjectHash("AltitudeOffset")]
        public string AltitudeOffset { get; private set; }
        [ObjectHash("XOffset")]
        public string XOffset { get; private set; }
        [ObjectHash("YOffset")]
        public string YOffset { get; private set; }
        [ObjectHash("AltitudeService")]
        public IAltitudeService AltitudeService { get; private set; }
        [ObjectHash("UseZValue")]
        public bool UseZValue { get; private set; }
        [ObjectHash("ZValueUnitCoefficient")]
        public double ZValueUnitCoefficient { get; private set; }
        [ObjectHash("AdditionalParams")]
        public object[] AdditionalParams { get; private set; }

        /// <summary>
        /// Leaves every string property null and ZValueUnitCoefficient at 0, whereas the public
        /// constructor never leaves a string property null.
        /// </summary>
        internal DataSourceModels()
        {
        }

        public DataSourceModels(
            string title,
            string path,
            Projection projection = null,
            string model = null,
            string modelProjectPath = null,
            string altitudeOffset = null,
            string xOffset = null,
            string yOffset = null,
            string scaleX = null,
            string scaleY = null,
            string scaleZ = null,
            string yaw = null,
            string pitch = null,
            string roll = null,
            IAltitudeService altitudeService = null,
            bool? useZValue = null,
            AltitudeUnitTypeCode zValueUnitsCode = AltitudeUnitTypeCode.Meters,
            object[] additionalParams = null)
        {
            // Null strings become empty, so after this constructor only AltitudeService and
            // Projection can still be null.
            Path = path ?? string.Empty;
            Title = title ?? string.Empty;
            Model = model ?? string.Empty;
            ModelProjectPath = modelProjectPath  ?? string.Empty;
            ScaleX = scaleX  ?? string.Empty;
            ScaleY = scaleY ?? string.Empty;
            ScaleZ = scaleZ ?? string.Empty;
            Yaw = yaw ?? string.Empty;
            Pitch = pitch ?? string.Empty;
            Roll = roll ?? string.Empty;
            AltitudeOffset = altitudeOffset ?? string.Empty;
            XOffset = xOffset ?? string.Empty;
            YOffset = yOffset ?? string.Empty;
            AltitudeService = altitudeService;
            Projection = projection;
            UseZValue = useZValue ?? false;
            // The unit code is resolved to its coefficient here and only that number is kept;
            // Meters applies when the caller passes no code.
            ZValueUnitCoefficient = LengthUnitsCoefficients.Coefficients[zValueUnitsCode];
            // An empty array rather than null, so callers can enumerate it without a null check.
            AdditionalParams = additionalParams ?? new object[0];
        }
    }
}
