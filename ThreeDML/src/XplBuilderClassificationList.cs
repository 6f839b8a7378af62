/*
 * Turns classified features into an array of native FeatureInfo3DML structs. The constructor
 * reprojects each feature into the target projection and then pins its WKB bytes with a GCHandle.
 * The native struct can then carry a raw pointer to them. The wrappers holding those handles live
 * in FeatureInfoList until Dispose disposes them, so structs taken from AsArray are meant to be
 * used while this object is alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeDML
{
	internal class XplBuilderClassificationList : IDisposable
	{
		#region Private Fields

		/// <summary>
		/// One wrapper per feature, in input order: layer by layer, feature by feature.
		/// </summary>
		private List<UnmanagedStructWrapper<FeatureInfo3DML>> FeatureInfoList;

		#endregion Private Fields

		#region Public Constructors

		/// <summary>
		/// A null list leaves the collection empty.
		/// </summary>
		public XplBuilderClassificationList(List<MeshClassification> classificationList = null, UIBase.Projection targetProjection = null)
		{
			FeatureInfoList = new List<UnmanagedStructWrapper<FeatureInfo3DML>>();

			if (classificationList == null)
				return;

			// One projection service is shared by all features and disposed after the loop.
			using (var projectionService = new ProjectionService())
				foreach (var curClassification in classificationList)
				{
					Add(curClassification.Features, curClassification.Layer, projectionService, targetProjection);
				}
		}

		#endregion Public Constructors

		#region Public Properties

		public int Count
		{
			get { return FeatureInfoList.Count; }
		}

		#endregion Public Properties

		#region Public Methods

		public void Dispose()
		{
			foreach (var unmanaged in FeatureInfoList)
			{
				unmanaged.Dispose();
			}
		}

		#endregion Public Methods

		#region Internal Methods

		/// <summary>
		/// A feature with no WKB gets an unallocated default handle, PolygonLength 0 and a zero
		/// pointer. Otherwise the pinned array's address and length are stored.
		/// </summary>
		internal UnmanagedStructWrapper<FeatureInfo3DML> FeatureToUnmanagedWrapper(Feature feature, Project3DMLFeatureLayer layer)
		{
			System.Runtime.InteropServices.GCHandle gchWkb = default(System.Runtime.InteropServices.GCHandle);
			UInt32 wkbSize = 0;

			if (feature.WKB != null)
			{
				gchWkb = System.Runtime.InteropServices.GCHandle.Alloc(feature.WKB, System.Runtime.InteropServices.GCHandleType.Pinned);
				wkbSize = (UInt32)feature.WKB.Length;
			}
			return new UnmanagedStructWrapper<FeatureInfo3DML>
			{
				Handle = gchWkb,
				Struct = new FeatureInfo3DML
				{
					FeatureId = feature.FID,
					LayerId = (uint)layer.Index,
					PolygonLength = wkbSize,
					PolygonWKB = gchWkb.IsAllocated ? gchWkb.AddrOfPinnedObject() : IntPtr.Zero,
					Tolerance = layer.Tolerance
				}
			};
		}

		/// <summary>
		/// Copies the structs; the pointers inside still refer to the arrays pinned by this
		/// object's handles.
		/// </summary>
		internal FeatureInfo3DML[] AsArray()
		{
			return FeatureInfoList.Select(f => f.Struct).ToArray();
		}

		#endregion Internal Methods

		#region Private Methods

		/// <summary>
		/// Reprojection runs before conversion, so features are changed in place before their WKB
		/// is pinned.
		/// </summary>
		private void Add(IEnumerable<Feature> collection, Project3DMLFeatureLayer layer, IProjectionService projectionService, UIBase.Projection targetProjection)
		{
			foreach (var feature in collection)
			{
				projectionService.Reproject(feature, targetProjection);

				FeatureInfoList.Add(FeatureToUnmanagedWrapper(feature, layer));
			}
		}

		#endregion Private Methods
	}
}
