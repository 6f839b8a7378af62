/*
 * Gives the SFS provider a DbTransaction type with no state of its own; Commit, Rollback and the
 * Connection and IsolationLevel properties each throw NotImplementedException when called.
 */
using System;
using ThreeDML.Db;
using System.Data.Common;
using System.Data;

namespace ThreeDML.Db.SFS
{
    internal class SFSDbTransaction : DbTransaction
    {

        public override void Commit()
        {
            throw new NotImplementedException();
        }

        protected override DbConnection DbConnection
        {
            get { throw new NotImplementedException(); }
        }

        public override IsolationLevel IsolationLevel
        {
            get { throw new NotImplementedException(); }
        }

        public override void Rollback()
        {
            throw new NotImplementedException();
        }
    }
}
