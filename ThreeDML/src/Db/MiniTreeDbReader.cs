/*
 * Reads mini-tree records from the project's prefixed tables. AllMiniTrees streams every row as a
 * MiniTree over a connection that stays open until enumeration ends, while GetMiniTreeCount
 * returns the row count through a driver session.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace ThreeDML.Db
{
    public class MiniTreeDbReader : DbAccess
    {
        private Project3DML Project { get; set; }
        public MiniTreeDbReader(DbDriver driver, Project3DML project) : base(driver) { Project = project; }

        public IEnumerable<MiniTree> AllMiniTrees()
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using(var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture,Adapter.GetAllMiniTree,Project.TablePrefix)))
            {
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        yield return new MiniTree(reader.GetValues());
                    }

            }

        }

        public long GetMiniTreeCount()
        {
            // Unlike AllMiniTrees, this goes through Driver.Execute, and the table prefix is
            // handed to session.Command rather than formatted in directly.
            return Driver.Execute(session =>
            {
                using (var cmd = session.Command(Adapter.GetMiniTreeCount, Project.TablePrefix))
                {
                    return Adapter.To<long>(cmd.ExecuteScalar());
                }
            });
        }
    }
}
