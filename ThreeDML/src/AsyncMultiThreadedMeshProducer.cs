namespace ThreeDML
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using log4net;
    using UIBase;

    /// <summary>
    /// Converts indexes into meshes with an XPL builder, MeshConversion_MaxDegreeOfParallelism at a
    /// time, and yields every mesh the builder gives, in the order of the indexes.
    /// </summary>
    internal class AsyncMultiThreadedMeshProducer : IEnumerable<IndexAndMesh>
    {
        private static readonly ILog _log = Logger.CreateLoggerForCurrentClass();

        private IEnumerable<Index> Indexes { get; set; }

        private IXplBuilder XplBuilder { get; set; }

        private SynchronizationToken SynchronizationToken { get; set; }

        private Projection TargetProjection { get; set; }

        public AsyncMultiThreadedMeshProducer(IEnumerable<Index> indexes, IXplBuilder xplBuilder, SynchronizationToken syncToken = null, Projection targetProjection = null)
        {
            Indexes = indexes;
            XplBuilder = xplBuilder;
            SynchronizationToken = syncToken ?? new SynchronizationToken();
            TargetProjection = targetProjection;
        }

        /// <summary>
        /// Stops taking indexes once the token is cancelled; an index the builder gives nothing for
        /// is logged and skipped.
        /// </summary>
        public virtual IEnumerator<IndexAndMesh> GetEnumerator()
        {
            var converted = Indexes
                .TakeWhile(index => !SynchronizationToken.CancelationRequested)
                .AsParallel()
                .AsOrdered()
                .WithDegreeOfParallelism(Configuration3DML.Instance.MeshConversion_MaxDegreeOfParallelism)
                .Select(index => new { Index = index, Meshes = XplBuilder.Convert2XPL(index, TargetProjection) });

            foreach (var item in converted)
            {
                if (item.Meshes == null)
                {
                    _log.Warn(string.Format(CultureInfo.CurrentCulture, Properties.Strings.AsyncMultiThreadedMeshProducer_ConvertNull, item.Index.MeshPath));
                    continue;
                }
                foreach (var mesh in item.Meshes)
                {
                    yield return mesh;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
