/*
 * Holds a MiniTree record's Id and raw Data bytes, either empty with Id -1 or filled from a
 * database row.
 */
using ThreeDML.Db;
using System;
using System.Collections.Generic;

namespace ThreeDML
{
    public class MiniTree
    {
        public MiniTree()
        {
            Id = -1;
        }

        internal MiniTree(Dictionary<string, object> values)
        {
            Id = DbAdapter.Convert<long>(values["Id"]);
            // Only DBNull leaves Data null; any other value is cast to byte[].
            if (values["Data"] != DBNull.Value)
            {
                Data = (byte[])values["Data"];
            }
        }
        public long Id { get; set; }
        public byte[] Data { get; set; }
    }
}
