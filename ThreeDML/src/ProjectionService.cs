namespace ThreeDML
{
    using System;
    using System.Collections.Concurrent;
    using UIBase;

    /// <summary>
    /// Represents the projection service
    /// </summary>
    public class ProjectionService : IProjectionService, IDisposable
    {
        #region Private Member Variables

        /// <summary>
        /// Caches projectors for speed optimization
        /// </summary>
        private ConcurrentDictionary<string, Projection.PointProjector> _pointProjectorCache = new ConcurrentDictionary<string, Projection.PointProjector>();

        /// <summary>
        /// Caches projection to WKT conversions for speed optimization
        /// </summary>
        private ConcurrentDictionary<Projection, string> _srCache = new ConcurrentDictionary<Projection, string>();

        /// <summary>
        /// WGS84 projection
        /// </summary>
        private Projection _WGS84 = new Projection(4326);

        #endregion

        public ProjectionService()
        {
            // WGS84 is cached up front because ReprojectCoordinates always goes through it.
            this._srCache[this._WGS84] = this._WGS84.WKT;
        }

        /// <summary>
        /// Reprojects an <see cref="Index"/> including center point, to a target <see cref="Projection"/> instance
        /// </summary>
        /// <param name="index"><see cref="Index"/> to reproject</param>
        /// <param name="targetProjection">Target <see cref="Projection"/> instance for reprojection</param>
        /// <returns>Reprojected index including center point</returns>
        public double[][] ReprojectCoordinates(Index index, Projection targetProjection)
        {
            // Index 0 of each array is the centre, so it is carried through the same transform as
            // the bounds.
            double[] x = new double[] { index.CenterX, index.MinX, index.MaxX };
            double[] y = new double[] { index.CenterZ, index.MinZ, index.MaxZ };

            // Null, Unknown or an identical target returns the coordinates as they are.
            if (targetProjection == null || targetProjection == Projection.Unknown || index.Projection == targetProjection)
            {
                // No need to reproject as target projection is unknown or matches source projection
                return new double[2][] { x, y };
            }

            // Reproject to WGS84 as there is no way to determine safely if the existing OGR is GeographicTransformed 
            this.Reproject(index.Projection, this._WGS84, x, y);

            // Project from WGS 84 to target
            this.Reproject(this._WGS84, targetProjection, x, y);

            // Result is {x[], y[]}, each laid out as {centre, min, max}.
            return new double[2][] { x, y };
        }

        /// <summary>
        /// Reprojects a <see cref="Feature"/> instance to a target <see cref="Projection"/> instance
        /// </summary>
        /// <param name="feature"><see cref="Feature"/> to reproject</param>
        /// <param name="targetProjection"><see cref="Projection"/> instance to reproject to</param>
        public void Reproject(Feature feature, Projection targetProjection)
        {
            // Null, Unknown or an identical target leaves the feature untouched.
            if (targetProjection == null || targetProjection == Projection.Unknown || feature.Projection == targetProjection)
            {
                return;
            }

            // Add feature.Projection to the cache for faster subsequent performance
            if (!this._srCache.ContainsKey(feature.Projection))
            {
                // WKT strings are cached per projection so they are not rebuilt for every feature.
                this._srCache[feature.Projection] = feature.Projection.WKT;
            }

            // Add targetProjection to the cache for faster subsequent performance
            if (!this._srCache.ContainsKey(targetProjection))
            {
                this._srCache[targetProjection] = targetProjection.WKT;
            }

            // Transform the feature to the target projection
            if (feature.WKB != null)
            {
                // A feature with no WKB is left as it is, keeping its old Projection.
                using (var geometry = OSGeo.OGR.Geometry.CreateFromWkb(feature.WKB))
                {
                    targetProjection.OGRGeometryTransform(geometry, this._srCache[feature.Projection], this._srCache[targetProjection]);
                    feature.SetGeometryAndBBox(geometry, true);
                    // The projection is updated only after the geometry and box are replaced, so
                    // the two stay consistent.
                    feature.Projection = targetProjection;
                }
            }
        }

        /// <summary>
        /// Reprojects the x,y pairs in x[] and y[] in place from one <see cref="Projection"/> to another
        /// </summary>
        /// <param name="from"><see cref="Projection"/> to reproject from</param>
        /// <param name="to"><see cref="Projection"/> to reproject to</param>
        /// <param name="x">x coordinates in source projection space for reprojection</param>
        /// <param name="y">y coordinates in source projection space for reprojection</param>
        internal void Reproject(Projection from, Projection to, double[] x, double[] y)
        {
            // The key is the two WKTs joined together, so each direction of a pair gets its own
            // projector.
            if (!this._pointProjectorCache.ContainsKey(from.WKT + to.WKT))
            {
                // cache the point projector for future use
                this._pointProjectorCache[from.WKT + to.WKT] = from.GetProjector(to);
            }

            // Arrays are changed in place; x and y must be the same length, and that length is
            // passed as the point count.
            this._pointProjectorCache[from.WKT + to.WKT].Reproject(x, y, new double[] { x.Length }, true);
        }

        public void Dispose()
        {
            // Dispose cashed Point Projectors
            if (this._pointProjectorCache != null)
            {
                foreach (var pProjector in this._pointProjectorCache.Values)
                {
                    pProjector.Dispose();
                }
            }

            // Once disposed, any further Reproject call throws because the cache is null.
            this._pointProjectorCache = null;
        }
    }
}
