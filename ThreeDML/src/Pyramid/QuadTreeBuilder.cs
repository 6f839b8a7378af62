/*
 * Builds the tree of merged meshes over the whole world box in two passes that share one
 * partitioning. The world box is first cut into nodes whose index count is below
 * IndexCountMemoryLimit. Each of those nodes is built separately by a QuadTreeBuilderMemory, and
 * the roots it returns are then built upward to WorldNode. A first pass without a merger only
 * counts processed and skipped items through a local token; their total is reported as the start
 * of the second, merging pass.
 */
using log4net;
using UIBase;
using ThreeDML.Db;
using ThreeDML.Properties;

namespace ThreeDML.Pyramid
{
    internal class QuadTreeBuilder : AsyncTask
    {

        private static ILog _logger = Logger.CreateLoggerForCurrentClass();

        private IMeshAndIndexDbReader IndexAndMeshReader { get; set; }
        private IMeshAndIndexDbWriter IndexAndMeshWriter { get; set; }
        private QuadTreeNode WorldNode { get; set; }
        private IXplMerger XplMerger { get; set; }

        /// <summary>
        /// These start at the widest range, 0 to double.MaxValue, and are copied into each
        /// QuadTreeBuilderMemory created in BuildTree.
        /// </summary>
        public double BestResolution { get; set; }
        public double WorstResolution { get; set; }

        public int IndexCountMemoryLimit { get; set; }
        public int WorldResolutionPower { get; set; }

        public QuadTreeBuilder(IMeshAndIndexDbReader indexAndMeshReader, IMeshAndIndexDbWriter indexAndMeshWriter, QuadTreeNode worldNode,
            IXplMerger xplMerger, SynchronizationToken syncToken = null) : base(syncToken)
        {
            IndexAndMeshReader = indexAndMeshReader;
            IndexAndMeshWriter = indexAndMeshWriter;
            WorldNode = worldNode;
            XplMerger = xplMerger;

            IndexCountMemoryLimit = Configuration3DML.Instance.QuadTree_MemoryPartitionSize;
            WorldResolutionPower = Configuration3DML.Instance.QuadTree_WorldResolutionPower;

            BestResolution = 0;
            WorstResolution = double.MaxValue;
        }

        public override void Execute()
        {
            SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);
            _logger.Debug("Starting merge");
            var oldToken = IndexAndMeshWriter.SynchronizationToken;
            // While both passes run, the writer reports to a fresh token of its own; its previous
            // token is put back at the end of Execute.
            IndexAndMeshWriter.SynchronizationToken = new SynchronizationToken();


            // Materialized once, so both passes walk the same nodes and the database counts are
            // taken only once.
            var partitioningNodes = GetPartitioningNodes(IndexCountMemoryLimit).ToList();

            long skippedNodes = 0;
            long expectedNodes = 0;
            // The handler adds up the amounts reported with ItemProcessed and ItemSkipped during
            // the counting pass; their sum becomes the total announced before merging.
            var countingToken = new SynchronizationToken(null, (s, p) =>
                {
                    if (s == SynchronizationToken.Progress.ItemProcessed)
                    {
                        expectedNodes += p;
                    }
                    if (s == SynchronizationToken.Progress.ItemSkipped)
                    {
                        skippedNodes += p;
                    }
                });

            _logger.Debug("Start CountingPhase");
            BuildTree(partitioningNodes, countingToken, null);
            SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);
            SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, expectedNodes + skippedNodes);

            _logger.Debug("Start Merge phase");
            BuildTree(partitioningNodes, SynchronizationToken, XplMerger);

            IndexAndMeshWriter.SynchronizationToken = oldToken;
        }

        internal void BuildTree(List<KeyValuePair<QuadTreeNode, int>> partitioningNodes, SynchronizationToken countingSyncToken, IXplMerger merger)
        {
            var builder = new QuadTreeBuilderMemory(IndexAndMeshReader, IndexAndMeshWriter, merger, countingSyncToken)
            {
                BestResolution = BestResolution,
                WorstResolution = WorstResolution,
            };

            var indexes = new List<Index>();
            foreach (var kvp in partitioningNodes)
            {
                // Cancellation is checked between partitions on this task's own token, not on the
                // token passed in; on cancel, the levels above the partitions are not built.
                if (SynchronizationToken.CancelationRequested)
                {
                    return;
                }

                var rootMeshes = builder.BuildTree(kvp.Key, kvp.Value);
                indexes.AddRange(rootMeshes.Select(i => i.Index));
            }

            // The collected partition roots are built upward to WorldNode, starting at
            // WorldResolutionPower; any nodes this returns are finalized.
            var lastNodes = builder.BuildTree(indexes, WorldNode, WorldResolutionPower);

            if (lastNodes.Count != 0)
            {
                builder.FinalizeTree(lastNodes);
            }
        }

        internal IEnumerable<KeyValuePair<QuadTreeNode, int>> GetPartitioningNodes(int indexCountLimit)
        {
            var queue = new Queue<KeyValuePair<QuadTreeNode, int>>();
            queue.Enqueue(new KeyValuePair<QuadTreeNode, int>(WorldNode, WorldResolutionPower));

            while (queue.Count > 0)
            {
                var kvp = queue.Dequeue();
                var indexCount = IndexAndMeshReader.GetIndexCount(kvp.Key.ToBox3D());

                // Empty boxes are dropped and never split.
                if (indexCount == 0)
                {
                    continue;
                }
                // For example, with a limit of 1000, a world box holding 5000 indexes is split. A
                // child holding 800 is returned paired with one less than WorldResolutionPower,
                // because each level down lowers the power by one.
                if (indexCount < indexCountLimit)
                {
                    yield return kvp;
                }
                else
                {
                    kvp.Key.ChildNodes.ForEach(n => queue.Enqueue(new KeyValuePair<QuadTreeNode, int>(n, kvp.Value-1)));
                }
            }
        }
    }
}
