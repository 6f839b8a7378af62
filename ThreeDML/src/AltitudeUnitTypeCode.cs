namespace ThreeDML
{
    using System.Collections.Generic;

    /// <summary>
    /// The unit a layer's Z values are in.
    /// </summary>
    public enum AltitudeUnitTypeCode
    {
        Meters,
        Feet,
        USSurveyFeet,
    }

    public static class LengthUnitsCoefficients
    {
        /// <summary>
        /// Metres per unit.
        /// </summary>
        public static readonly IReadOnlyDictionary<AltitudeUnitTypeCode, double> Coefficients = new Dictionary<AltitudeUnitTypeCode, double>
        {
            { AltitudeUnitTypeCode.Meters, 1.0 },
            { AltitudeUnitTypeCode.Feet, 0.3048 },
            { AltitudeUnitTypeCode.USSurveyFeet, 1200.0 / 3937.0 },
        };
    }
}
