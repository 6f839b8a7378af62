/*
 * Turns each feature of a feature layer into a mesh Index that places one model.
 * GetIndexEnumerator runs the steps per feature in a fixed order: ApplyOffsetXY, then
 * AddCaclulatedAttributes, then AdjustAltitude, which reads the numeric altitude offset that
 * AddCaclulatedAttributes stores, and finally FeatureToIndex. The source settings are templates in
 * which "[name]" is replaced by that feature's attribute value; the results are parsed or
 * evaluated as numbers. FeatureToIndex swaps the feature's Y and Z so height lies on the index's Y
 * axis. The parser owns FeatureLayerParser and releases it in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UIBase;

namespace ThreeDML.Models
{
    internal class ModelsParser : IDisposable
    {
        /// <summary>
        /// Attribute keys written onto each feature; MODEL_MINZ and MODEL_MAXZ are filled later by
        /// ModelToMeshProducer.
        /// </summary>
        public const string MODEL_PATH = "ELMERIO_Model_Path";
        public const string MODEL_ALLTITUDE_OFFSET = "ELMERIO_Model_AlltitudeOffset";
        public const string MODEL_YAW = "ELMERIO_Model_Yaw";
        public const string MODEL_PITCH = "ELMERIO_Model_Pitch";
        public const string MODEL_ROLL = "ELMERIO_Model_Roll";
        public const string MODEL_SCALE_X = "ELMERIO_Model_Scale_X";
        public const string MODEL_SCALE_Y = "ELMERIO_Model_Scale_Y";
        public const string MODEL_SCALE_Z = "ELMERIO_Model_Scale_Z";
        public const string MODEL_MINZ = "MODEL_MINZ";
        public const string MODEL_MAXZ = "MODEL_MAXZ";

        private log4net.ILog _logger = Logger.CreateLoggerForCurrentClass();
        private DataSourceModels Source { get; set; }

        public FeatureLayer.IFeatureLayerParser FeatureLayerParser { get; private set; }
        public Project3DMLFeatureLayer ClassifyingLayer { get; set; }

        /// <summary>
        /// MODEL_PATH must stay first: AddCaclulatedAttributes uses Skip(1) to exclude it from
        /// numeric evaluation.
        /// </summary>
        private static string[] CalculatedAttributeNames = new string[] { MODEL_PATH, MODEL_ALLTITUDE_OFFSET, MODEL_YAW, MODEL_PITCH, MODEL_ROLL, MODEL_SCALE_X, MODEL_SCALE_Y, MODEL_SCALE_Z };

        public ModelsParser(DataSourceModels source)
        {
            FeatureLayerParser = FeatureLayer.FeatureLayerParser.Create(source.Path, source.Projection, source.AdditionalParams);
            Source = source;
            // This single layer object is attached to every Index that FeatureToIndex creates.
            ClassifyingLayer = new Project3DMLFeatureLayer(-1) { Index = -1 };

            _logger.DebugFormat("Created on {0}", source.Path);
        }

        public IEnumerable<Index> GetIndexEnumerator()
        {
            _logger.Debug("Start enumeration");
            // Lazy: a feature is read and converted only when the consumer asks for the next
            // index.
            foreach (Feature item in FeatureLayerParser)
            {
                _logger.DebugFormat("Read feature {0}", item.FID);

                ApplyOffsetXY(item);
                AddCaclulatedAttributes(item);
                _logger.DebugFormat("Evaluated attributes");
                AdjustAltitude(item);
                _logger.DebugFormat("Adjusted altitude");
                var index = FeatureToIndex(item);
                if (_logger.IsDebugEnabled) 
                {
                    _logger.DebugFormat("Converted feature {0} to index {1}", item.FID, index.MeshPath);
                }

                //predictable_uid
                index.PredictableItemUID = item.FID.ToString(CultureInfo.InvariantCulture);
                // The item UID is the feature's FID in invariant form, and the layer UID comes
                // from the parser's resume info.
                index.PredictableLayerUID = FeatureLayerParser.ResumeInfo.PredictableLayerUID;

                yield return index;
            }
        }

        /// <summary>
        /// Adds the configured offset to MinX/MinY and collapses Max onto Min, making the feature a
        /// point; e.g. MinX 100 with XOffset "2.5" gives MinX = MaxX = 102.5. Offsets are parsed
        /// with the invariant culture, so "2,5" throws a FormatException.
        /// </summary>
        internal void ApplyOffsetXY(Feature item)
        {
            if (!string.IsNullOrEmpty(Source.XOffset))
            {
                item.MinX += double.Parse(Source.XOffset, CultureInfo.InvariantCulture);
                item.MaxX = item.MinX;
            }
            if (!string.IsNullOrEmpty(Source.YOffset))
            {
                item.MinY += double.Parse(Source.YOffset, CultureInfo.InvariantCulture);
                item.MaxY = item.MinY;
            }
        }

        /// <summary>
        /// Result height is (Z or 0) × unit coefficient + terrain + offset; e.g. Z 10, coefficient
        /// 0.3048, terrain 150, offset 2 gives 155.048, and MaxZ is then collapsed onto MinZ. The
        /// terrain lookup uses MinX/MinY after ApplyOffsetXY has shifted them.
        /// </summary>
        internal void AdjustAltitude(Feature item)
        {
            if (!Source.UseZValue)
            {
                item.MinZ = 0;
            }
            item.MinZ *= Source.ZValueUnitCoefficient;

            // Unboxing cast that relies on AddCaclulatedAttributes having already stored a double
            // under this key.
            double alltitudeOffset = (double)item.Attributes[MODEL_ALLTITUDE_OFFSET];
            double terrainAltitude = 0;
            if (Source.AltitudeService != null)
            {
                terrainAltitude = Source.AltitudeService.GetPointAltitude(item.Projection, item.MinX, item.MinY);
            }
            item.MinZ += terrainAltitude + alltitudeOffset;
            item.MaxZ = item.MinZ;
        }

        internal void AddCaclulatedAttributes(Feature feature)
        {
            // A snapshot of the original attributes, so placeholders are filled only from source
            // values and not from the calculated ones being written below.
            Dictionary<string, object> sourceAttributes = new Dictionary<string, object>(feature.Attributes);

            char[] invalidPathChars = System.IO.Path.GetInvalidPathChars();

            // Each calculated attribute starts as the source's template, for example "[HEIGHT]*2".
            feature.Attributes[MODEL_PATH] = Source.Model;
            feature.Attributes[MODEL_ALLTITUDE_OFFSET] = Source.AltitudeOffset;
            feature.Attributes[MODEL_YAW] = Source.Yaw;
            feature.Attributes[MODEL_PITCH] = Source.Pitch;
            feature.Attributes[MODEL_ROLL] = Source.Roll;
            feature.Attributes[MODEL_SCALE_X] = Source.ScaleX;
            feature.Attributes[MODEL_SCALE_Y] = Source.ScaleY;
            feature.Attributes[MODEL_SCALE_Z] = Source.ScaleZ;
            
            foreach (var attributeItem in sourceAttributes)
            {
                if (attributeItem.Value != null)
                {
                    // Escaping makes the brackets match literally, and the replace ignores case;
                    // with HEIGHT = 3 the template "[HEIGHT]*2" becomes "3*2". Null-valued
                    // attributes are skipped, so their placeholders stay in the text.
                    var attributePlaceholder = Regex.Escape("[" + attributeItem.Key + "]");
                    string attributeValue = Convert.ToString(attributeItem.Value, CultureInfo.InvariantCulture);

                    foreach (string item in CalculatedAttributeNames)
                    {
                        if (item == MODEL_PATH)
                        {
                            // Any attribute whose value starts with ./data/ or .\data\ resets the
                            // model path to Source.ModelProjectPath before the substitution below
                            // is applied.
                            if (attributeValue.ToString().StartsWith("./data/") || attributeValue.ToString().StartsWith(".\\data\\"))
                            {
                                feature.Attributes[item] = Source.ModelProjectPath;
                            }
                        }

                        feature.Attributes[item] = Regex.Replace(Convert.ToString(feature.Attributes[item], CultureInfo.InvariantCulture), attributePlaceholder, attributeValue, RegexOptions.IgnoreCase);
                    }
                }
            }

            string modelPath = feature.Attributes[MODEL_PATH].ToString();

            // A relative model path is resolved against the directory of the source file, e.g.
            // source "C:\layers\a.shp" and model "m\b.dae" give "C:\layers\m\b.dae".
            if (!IsPathRooted(modelPath))
            {
                string modelPathDirectory = System.IO.Path.GetDirectoryName(Source.Path);
                // A bare file name has no directory, and the model path then stays as it is.
                char lastChar = modelPathDirectory.Length > 0 ? modelPathDirectory[modelPathDirectory.Length - 1] : System.IO.Path.DirectorySeparatorChar;

                // A separator is added only when the directory does not already end in one or in a
                // volume separator; "C:\" plus "b.dae" gives "C:\b.dae".
                if (lastChar != System.IO.Path.DirectorySeparatorChar && lastChar != System.IO.Path.AltDirectorySeparatorChar && lastChar != System.IO.Path.VolumeSeparatorChar)
                {
                    modelPath = (modelPathDirectory + System.IO.Path.DirectorySeparatorChar + modelPath);
                }
                else
                {
                    modelPath = modelPathDirectory + modelPath;
                }
            }

            feature.Attributes[MODEL_PATH] = modelPath;
            ExpressionEvaluator.Eval eval = new ExpressionEvaluator.Eval();
            foreach (string calculatedAttribute in CalculatedAttributeNames.Skip(1)) //skip model path
            {
                // Plain numbers such as "1.5" are parsed directly with the invariant culture; any
                // other text goes to the expression evaluator.
                if (double.TryParse((string)feature.Attributes[calculatedAttribute], NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                {
                    feature.Attributes[calculatedAttribute] = result;
                }
                else
                {
                    try
                    {
                        feature.Attributes[calculatedAttribute] = eval.Execute((string)feature.Attributes[calculatedAttribute]);
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnSL(string.Format(CultureInfo.CurrentCulture, Properties.Strings.ModelsParser_ErrorEvaluatingExpression, feature.FID, feature.Attributes[calculatedAttribute], calculatedAttribute), ex);
                        // A failed expression is logged and becomes 0; for the scale attributes
                        // the loop below then turns that 0 into 1.
                        feature.Attributes[calculatedAttribute] = 0.0d;
                    }
                }
            }
            // A zero scale, whether configured or from a failed evaluation, is replaced by 1 so no
            // axis is scaled to nothing.
            foreach (var item in new string[] { MODEL_SCALE_X, MODEL_SCALE_Y, MODEL_SCALE_Z })
            {
                if ((double)feature.Attributes[item] == 0)
                    feature.Attributes[item] = 1.0d;
            }
        }

        /// <summary>
        /// True when the path starts with a directory separator or its second character is the
        /// volume separator, e.g. "\m\b.dae" or "C:b.dae"; null and empty give false.
        /// </summary>
        public static bool IsPathRooted(string path)
        {
            if (path != null)
            {
                int len = path.Length;
                if ((len >= 1 && (path[0] == System.IO.Path.DirectorySeparatorChar || path[0] == System.IO.Path.AltDirectorySeparatorChar)) ||
                    (len >= 2 && path[1] == System.IO.Path.VolumeSeparatorChar))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Swaps axes: the feature's Z becomes the index's Y and its Y becomes the index's Z, with
        /// SCALE_Y and SCALE_Z swapped to match. Centers are midpoints, equal to the minimum
        /// wherever the earlier steps collapsed max onto min.
        /// </summary>
        internal Index FeatureToIndex(Feature feature)
        {
            Index index = new Index()
            {
                MinX = feature.MinX,
                MinY = feature.MinZ,
                MinZ = feature.MinY,
                MaxX = feature.MaxX,
                MaxY = feature.MaxZ,
                MaxZ = feature.MaxY,
                CenterX = feature.MinX + (feature.MaxX - feature.MinX) / 2,
                CenterY = feature.MinZ + (feature.MaxZ - feature.MinZ) / 2,
                CenterZ = feature.MinY + (feature.MaxY - feature.MinY) / 2,
                MeshPath = feature.Attributes[MODEL_PATH].ToString(),
                Source = MeshSource.Original,

                Yaw = (double)feature.Attributes[MODEL_YAW],
                Pitch = (double)feature.Attributes[MODEL_PITCH],
                Roll = (double)feature.Attributes[MODEL_ROLL],
                ScaleX = (double)feature.Attributes[MODEL_SCALE_X],
                ScaleY = (double)feature.Attributes[MODEL_SCALE_Z],
                ScaleZ = (double)feature.Attributes[MODEL_SCALE_Y],

                Projection = feature.Projection
            };

            feature.WKB = null; //we do not need wkt to write cache.

            // One classification holding just this feature; ModelToMeshProducer reads it back as
            // Classification[0].Features.First().
            index.Classification.Add(new MeshClassification()
            {
                Features = new Feature[] { feature },
                Layer = ClassifyingLayer
            });

            return index;
        }

        public void Dispose()
        {
            // The parser is set to null after disposal, so a repeated Dispose does nothing.
            if (FeatureLayerParser != null)
            {
                FeatureLayerParser.Dispose();
                FeatureLayerParser = null;
            }
        }
    }
}
