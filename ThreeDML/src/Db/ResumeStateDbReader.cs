/*
 * Reads resume state from the database as a map from each PredictableItemUID to its Id, either for
 * one feature layer's table or for a project filtered by layer UID. Both overloads run their
 * command inside Driver.Execute and hand it to BuildResumeState.
 */
using System.Data.Common;

namespace ThreeDML.Db
{
    using System.Collections.Generic;

    public class ResumeStateDbReader : DbAccess
    {

        public ResumeStateDbReader(DbDriver driver) : base(driver) { }

        public Dictionary<string, long> GetResumeState(Project3DMLFeatureLayer featureLayer)
        {
            return Driver.Execute(s =>
            {
                // The feature layer's table name is filled into the query text itself.
                using (DbCommand cmd = s.Command(Adapter.GetResumeStateForFeatureTable, featureLayer.TableName))
                {
                    return BuildResumeState(cmd);
                }
            });
        }

        public Dictionary<string, long> GetResumeState(Project3DML project, string predictableLayerUID)
        {
            return Driver.Execute(s =>
            {
                using (DbCommand cmd = s.Command(Adapter.GetResumeState, project.TablePrefix))
                {
                    // The layer UID is bound as a parameter named PredictableLayerUID.
                    Adapter.AddParameter(cmd, predictableLayerUID, "PredictableLayerUID");
                    return BuildResumeState(cmd);
                }
            });
        }

        private Dictionary<string, long> BuildResumeState(DbCommand cmd)
        {
            Dictionary<string, long> resumeState = new Dictionary<string, long>();

            using (DbDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    resumeState.Add(reader["PredictableItemUID"].ToString(), Adapter.To<long>(reader["Id"]));

            return resumeState;
        }

    }
}
