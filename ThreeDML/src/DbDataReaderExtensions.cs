using System;
using System.Collections.Generic;
using System.Data.Common;

namespace ThreeDML
{
    internal static class DbDataReaderExtensions
    {
        public static Dictionary<string, object> GetValues(this DbDataReader reader)
        {
            var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < reader.FieldCount; i++)
            {
                // The raw PostGIS geometry, which the provider can not read, is left out: queries
                // return it again as WKB under the same name.
                if (reader.GetDataTypeName(i).EndsWith("geometry", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string column = reader.GetName(i);
                object value = reader.GetValue(i);

                if (value == System.DBNull.Value && column != "Data" && column != Feature.GEOMETRY_COLUMN)
                {
                    record[reader.GetName(i)] = string.Empty;
                }
                else
                {
                    record[reader.GetName(i)] = value == System.DBNull.Value ? null : value;
                }
            }

            return record;
        }
    }
}
