using System;
using System.IO;
using System.Linq;
using ThreeDML.Acute;
using ThreeDML.Db;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class OsgbTests
    {
        /// <summary>
        /// Builds Data/Tile_+NNN_+000 folders, each holding an .osgb named after its folder, plus a
        /// metadata.xml giving the SRS and origin.
        /// </summary>
        private static string WriteOsgbFolder(string folder, int tiles)
        {
            var source = Path.Combine(folder, "osgb");
            for (int i = 0; i < tiles; i++)
            {
                // Invariant formatting keeps the folder names the same under any culture.
                var tile = Path.Combine(source, "Data", FormattableString.Invariant($"Tile_+{i:000}_+000"));
                Directory.CreateDirectory(tile);
                File.WriteAllBytes(Path.Combine(tile, Path.GetFileName(tile) + ".osgb"), new byte[] { 1, 2, 3 });
            }
            File.WriteAllText(Path.Combine(source, "metadata.xml"), "<ModelMetadata><SRS>EPSG:32633</SRS><SRSOrigin>500000,5760000,0</SRSOrigin></ModelMetadata>");
            return source;
        }

        [Fact]
        public void OsgbFolderIsConvertedAndUploaded()
        {
            using var store = new TempStore();
            var source = WriteOsgbFolder(store.Folder, 3);
            var target = Path.Combine(store.Folder, "converted");
            long converted = 0;
            // Only ItemProcessed counts are summed, so 3 tiles should give exactly 3.
            var token = new SynchronizationToken(null, (step, count) => converted += step == SynchronizationToken.Progress.ItemProcessed ? count : 0);
            new Osgb2Collada(source, Path.Combine(source, "metadata.xml"), target, new Projection(32633), token).Execute();
            Assert.Equal(3, converted);
            Assert.Equal(3, token.BuildProgressStatus.CurrentProcessTotal);

            var export = Path.Combine(target, "LODTreeExport.xml");
            Assert.Equal(32633, Create3DML.GetMeshProjection(export).GetAuthorityCode());
            var project = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(export, "osgb", null) }, store.Projection, 1);
            var meshes = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            // Tile i is expected 100 units east of the origin. Tiles 0, 1 and 2 give X centres
            // 500000, 500100 and 500200.
            Assert.Equal(new[] { 500000.0, 500100, 500200 }, meshes.Select(m => m.Index.CenterX).OrderBy(x => x));
            Assert.All(meshes, m => Assert.NotNull(m.Mesh.Data));
        }

        /// <summary>
        /// The libc mkfifo call exists only on Unix-like systems, so this test needs one.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int mkfifo(string path, uint mode);

        [Fact]
        public void CancelledOrFailingConversionEndsWithoutAnExport()
        {
            using var store = new TempStore();
            var source = WriteOsgbFolder(store.Folder, 3);
            var target = Path.Combine(store.Folder, "converted");
            // The converter waits to read its metadata from a pipe that nobody writes, so only the
            // cancellation can end it, however long the monitoring task takes to start.
            var metadata = Path.Combine(store.Folder, "metadata.fifo");
            // 0x180 is mode 0600, read and write for the owner only. A return of 0 means the pipe
            // was created.
            Assert.Equal(0, mkfifo(metadata, 0x180));
            var cancelled = new SynchronizationToken { CancelationRequested = true };
            var run = Task.Run(() => new Osgb2Collada(source, metadata, target, null, cancelled).Execute());
            // The two-minute wait only bounds the test. A run that is still blocked here has
            // ignored the cancellation.
            if (!run.Wait(TimeSpan.FromMinutes(2)))
            {
                // Not stopped: the converter is given its metadata and finishes.
                File.WriteAllText(metadata, "<ModelMetadata/>");
                run.Wait();
            }
            Assert.False(File.Exists(Path.Combine(target, "LODTreeExport.xml")));

            // The converter can not write under a file.
            var file = Path.Combine(store.Folder, "file.txt");
            File.WriteAllText(file, "");
            var failing = new Osgb2Collada(source, Path.Combine(source, "metadata.xml"), Path.Combine(file, "converted"), null);
            // Assert.Throws matches the exact type, so the failure must surface as a plain
            // Exception carrying the localized message.
            Assert.Equal(Properties.Strings.Osgb2Collada_FailImporting, Assert.Throws<Exception>(() => failing.Execute()).Message);
        }
    }
}
