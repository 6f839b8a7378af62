using System.Data;
using System.Data.Common;

namespace ThreeDML.Db.SFS
{
    /// <summary>
    /// A named value of an SFS command; it travels as a query argument of the request.
    /// </summary>
    internal class SFSDbParameter : DbParameter
    {
        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.Object;
        }
    }
}
