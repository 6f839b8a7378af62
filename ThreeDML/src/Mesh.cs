/*
 * Holds a Mesh record's Id and raw Data bytes, either empty with Id -1 or filled from a database
 * row keyed by column name.
 */
using ThreeDML.Db;
using System;
using System.Collections.Generic;

namespace ThreeDML
{
    public class Mesh
    {
        public Mesh()
        {
            Id = -1;
        }

        internal Mesh(Dictionary<string, object> values)
        {
            Id = DbAdapter.Convert<long>(values["Id"]);
            // Data stays null when the column holds DBNull or the empty string.
            if (values["Data"] != DBNull.Value && values["Data"] != string.Empty)
            {
                Data = (byte[])values["Data"];
            }
        }
        public long Id { get; set; }
        public byte[] Data { get; set; }
    }
}
