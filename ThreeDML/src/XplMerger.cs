/*
 * Merges several meshes into one through the native library and builds the index for the merged
 * result. MergeCore pins each mesh's bytes and hands them to the native merge with their centres,
 * then copies the returned stream into a managed array. Merge derives the target centre and
 * per-axis offsets from the quad-tree node and converts them into the result index's bounds. The
 * native library is initialized by the constructor and again around each merge, and uninitialized
 * on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ThreeDML
{
    using UIBase;

    internal class XplMerger : IXplMerger, IDisposable
    {
        public Loader3DSettings Loader3DSettings           = Loader3DSettings.Defaults();

        public XplMerger()
        {
            Terra3DMLInitialize.Initialize();
        }
        public XplMerger(Loader3DSettings settings):this()
        {
            Loader3DSettings = settings;
        }

        /// <summary>
        /// Meshes with null data are skipped. If none remain it returns null before calling native
        /// code. The globe flag comes from the first mesh's projection, even when that mesh was
        /// skipped.
        /// </summary>
        public virtual byte[] MergeCore(IList<IndexAndMesh> meshes, double[] newDimensions, double resolution)
        {
            IntPtr     collada;
            uint       streamSize;
            XPLSafeHandle     xpl;
            var bufferHandles = new List<UnmanagedStructWrapper<ModelData3DML>>();
            foreach (var node in meshes)
            {
                if (node.Mesh.Data == null) continue;

                var handle = GCHandle.Alloc(node.Mesh.Data, GCHandleType.Pinned);

                bufferHandles.Add(new UnmanagedStructWrapper<ModelData3DML>
                {
                    Handle = handle,
                    Struct = new ModelData3DML { ModelData = handle.AddrOfPinnedObject(), ModelDataLength = (uint)node.Mesh.Data.Length, X = node.Index.CenterX, Y = node.Index.CenterY, Z = node.Index.CenterZ },
                });
            }
            if (bufferHandles.Count == 0) return null;
            Terra3DMLInitialize.Initialize();
            uint status  = NativeMethods.Terra3DMLMergeModels(bufferHandles.Select(m=>m.Struct).ToArray(),
                (uint)bufferHandles.Count,
                resolution,
                !meshes.First().Index.Projection.IsPlanar(),
                out collada,
                out streamSize,
                newDimensions,
                out xpl,
                ref Loader3DSettings
            );
            // The pinned buffers are released right after the native call, before the status is
            // checked, so they are freed on failure too.
            Terra3DMLInitialize.Uninitialize();
            foreach (var handle in bufferHandles)
            {
                handle.Dispose();
            }

            // The returned XPL handle is disposed on every path, including the throw.
            using (xpl)
            {
                if (status != 0)
                {
                    throw new System.Exception(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Properties.Strings.XplMerger_Error, status));
                }
                // A zero stream pointer with status 0 yields null rather than an empty array.
                if (collada == System.IntPtr.Zero) return null;
                var merged = new byte[streamSize];
                System.Runtime.InteropServices.Marshal.Copy(collada, merged, 0, (int)streamSize);
                return merged;
            }
        }       

        /// <summary>
        /// Without a node, all nine dimension values stay 0. The layout matches the preview
        /// payload: min offsets, max offsets, then centre.
        /// </summary>
        public IndexAndMesh Merge(IList<IndexAndMesh> meshes, double resolution, Pyramid.QuadTreeNode node)
        {
            if (meshes.Count == 0) throw new System.NotSupportedException("Can not merge zero meshes");
            var newDimentions = new double[9];
            if (node != null)
            {
                // For example, MinX 10 and MaxX 30 give centre 20, min offset -10 and max offset
                // 10.
                newDimentions[6] = node.MinX + (node.MaxX - node.MinX) / 2;
                newDimentions[7] = node.MinY + (node.MaxY - node.MinY) / 2;
                newDimentions[8] = node.MinZ + (node.MaxZ - node.MinZ) / 2;
                newDimentions[0] = node.MinX - newDimentions[6];
                newDimentions[1] = node.MinY - newDimentions[7];
                newDimentions[2] = node.MinZ - newDimentions[8];
                newDimentions[3] = node.MaxX - newDimentions[6];
                newDimentions[4] = node.MaxY - newDimentions[7];
                newDimentions[5] = node.MaxZ - newDimentions[8];
            }
            var merged = MergeCore(meshes, newDimentions, resolution);
            var result = new IndexAndMesh
            {
                Mesh = new Mesh
                {
                    Data = merged,
                },
                Index = new Index
                {
                    CenterX = newDimentions[6],
                    CenterY = newDimentions[7],
                    CenterZ = newDimentions[8],
                    Resolution = resolution,
                    Source = MeshSource.Merged,
                    Projection = meshes.First().Index.Projection,
                },
            };

            // Bounds are the centre plus each offset divided by the index's unit-per-meter ratio
            // on that axis.
            result.Index.MinX = result.Index.CenterX + newDimentions[0] / result.Index.UppToMeterRatioX;
            result.Index.MaxX = result.Index.CenterX + newDimentions[3] / result.Index.UppToMeterRatioX;
            result.Index.MinY = result.Index.CenterY + newDimentions[1] / result.Index.UppToMeterRatioY;
            result.Index.MaxY = result.Index.CenterY + newDimentions[4] / result.Index.UppToMeterRatioY;
            result.Index.MinZ = result.Index.CenterZ + newDimentions[2] / result.Index.UppToMeterRatioZ;
            result.Index.MaxZ = result.Index.CenterZ + newDimentions[5] / result.Index.UppToMeterRatioZ;
            return result;
        }

        public void Dispose()
        {
            Terra3DMLInitialize.Uninitialize();
        }

        /// <summary>
        /// Builds the id from the ids in the given order, then the resolution, joined by
        /// underscores with the invariant culture. For example, ids 4 and 7 at resolution 0.5 give
        /// "4_7_0.5".
        /// </summary>
        public static string GetPredictableUIDForMerge(IEnumerable<Index> indexes, double resolution)
        {
            return string.Join("_", indexes.Select(iam => iam.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)).Concat(new[] { resolution.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
        }
    }
}
