/*
 * Reads the features of a feature layer and counts them, optionally limited to a 2D bounding box.
 * It uses the driver's adapter for SQL templates, commands and parameters. Each method opens its
 * own connection from the driver's connection string and fills the layer's table name into the
 * adapter's template. GetFeatures is an iterator, so its connection is opened only when
 * enumeration starts. That connection stays open until enumeration ends or the enumerator is
 * disposed.
 */
using System.Collections.Generic;
using System.Data.Common;
using ThreeDML.Db;

namespace ThreeDML.IO
{
    /// <summary>
    /// This class might require specific implementation for each different database operation.
    /// </summary>
    internal class FeatureDbReader : DbAccess, IFeatureDbReader
    {
        public FeatureDbReader(DbDriver driver) : base(driver)
        {
        }

        /// <summary>
        /// Gets the features.
        /// </summary>
        /// <returns>The features.</returns>
        /// <param name="featureLayer">Feature layer.</param>
        /// <param name="areaOfInterest">Area of interest.</param>
        public virtual IEnumerable<Feature> GetFeatures(Project3DMLFeatureLayer featureLayer, Box2D areaOfInterest = null)
        {
            using (DbConnection conn = Adapter.OpenConnection(Driver.ConnectionString))
            {
                string cmdText = "";
                if (areaOfInterest == null)
                {
                    cmdText = Adapter.GetAllFeatures;
                }
                else
                {
                    // For SQLite the area filter is used only when the layer's spatial index table
                    // has both geometry area and length columns; otherwise all features are
                    // returned and the area is ignored.
                    if (Adapter is DbAdapterSqlite)
                    {
                        var hasArea = false;
                        var hasLen = false;
                        // Lists the columns of the companion table named after the layer plus
                        // _spatialindex, so table roads gives roads_spatialindex. The field at
                        // index 1 of each row is compared case-insensitively with the area and
                        // length names, and the scan stops once both are found.
                        using (var command = Adapter.Command(conn, string.Format(System.Globalization.CultureInfo.CurrentCulture, Adapter.GetFeatureTableAttributes, featureLayer.TableName + "_spatialindex")))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var colType = reader.GetString(1);
                                if (!string.IsNullOrEmpty(colType))
                                {
                                    if (string.Compare(Feature.GEOMETRY_AREA, colType, true) == 0)
                                    {
                                        hasArea = true;
                                    }
                                    if (string.Compare(Feature.GEOMETRY_LEN, colType, true) == 0)
                                    {
                                        hasLen = true;
                                    }
                                    if (hasArea && hasLen)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        if (hasArea && hasLen)
                        {
                            cmdText = Adapter.GetFeaturesWithSpatialQuery;
                        }
                        else
                        {
                            cmdText = Adapter.GetAllFeatures;
                        }
                    }
                    else
                    {
                        cmdText = Adapter.GetFeaturesWithSpatialQuery;
                    }
                }


                // The table name fills placeholder {0} of whichever template was chosen, formatted
                // with the current culture.
                using (var cmd = Adapter.Command(conn, string.Format(System.Globalization.CultureInfo.CurrentCulture, cmdText, featureLayer.TableName)))
                {
                    if (areaOfInterest != null)
                    {
                        Adapter.AddParameter(cmd, areaOfInterest.MinX, "MinX");
                        Adapter.AddParameter(cmd, areaOfInterest.MinY, "MinY");
                        Adapter.AddParameter(cmd, areaOfInterest.MaxX, "MaxX");
                        Adapter.AddParameter(cmd, areaOfInterest.MaxY, "MaxY");
                    }

                    // Rows are yielded one at a time while reader and connection stay open, so a
                    // caller that stops early must dispose the enumerator, as foreach does, to
                    // release them.
                    using (DbDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Each row yields one Feature built from all of that row's values.
                            yield return new Feature(r.GetValues());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the feature count.
        /// </summary>
        /// <returns>The feature count.</returns>
        /// <param name="featureLayer">Feature layer.</param>
        public long GetFeatureCount(Project3DMLFeatureLayer featureLayer)
        {
            // Counts every row of the layer table, with no area filter.
            using (DbConnection conn = Adapter.OpenConnection(Driver.ConnectionString))
            using (DbCommand cmd = Adapter.Command(conn, string.Format(System.Globalization.CultureInfo.CurrentCulture, Adapter.GetFeatureCount, featureLayer.TableName)))
            {
                // The adapter converts the provider's scalar into a long.
                return Adapter.To<long>(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Gets the feature count.
        /// </summary>
        /// <returns>The feature count.</returns>
        /// <param name="featureLayer">Feature layer.</param>
        /// <param name="srid">Srid.</param>
        /// <param name="areaOfInterest">Area of interest.</param>
        public long GetFeatureCount(Project3DMLFeatureLayer featureLayer, long srid, Box2D areaOfInterest)
        {
            using (DbConnection conn = Adapter.OpenConnection(Driver.ConnectionString))
            using (DbCommand cmd = Adapter.Command(conn, string.Format(System.Globalization.CultureInfo.CurrentCulture, Adapter.GetFeatureCountInBBox, featureLayer.TableName, areaOfInterest.MinX, areaOfInterest.MinY, areaOfInterest.MaxX, areaOfInterest.MaxY, srid)))
            {
                Adapter.AddParameter(cmd, areaOfInterest.MinX, "MinX");
                Adapter.AddParameter(cmd, areaOfInterest.MinY, "MinY");
                Adapter.AddParameter(cmd, areaOfInterest.MaxX, "MaxX");
                Adapter.AddParameter(cmd, areaOfInterest.MaxY, "MaxY");
                return Adapter.To<long>(cmd.ExecuteScalar());
            }
        }
    }
}
