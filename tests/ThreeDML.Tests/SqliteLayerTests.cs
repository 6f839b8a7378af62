using System;
using System.Collections.Generic;
using System.Linq;
using ThreeDML.Db;
using ThreeDML.FeatureLayer;
using ThreeDML.IO;
using Xunit;

namespace ThreeDML.Tests
{
    public class SqliteLayerTests
    {
        private static Feature Square(long fid, double x, double y, string name)
        {
            // Invariant formatting keeps the WKT decimal separator a dot. Each square is 10 by 10,
            // so its area is 100 and its perimeter is 40.
            var feature = new Feature { FID = fid, WKB = Feature.WKBFromWkt(FormattableString.Invariant($"POLYGON (({x} {y}, {x + 10} {y}, {x + 10} {y + 10}, {x} {y + 10}, {x} {y}))")) };
            feature.MinX = x; feature.MaxX = x + 10; feature.MinY = y; feature.MaxY = y + 10;
            feature.GeomArea = 100; feature.GeomLen = 40;
            feature.Attributes["name"] = name;
            feature.Attributes["height"] = 12.5;
            return feature;
        }

        [Fact]
        public void FeatureLayerIsWrittenIndexedAndReadBackByArea()
        {
            using var store = new TempStore();
            var project = store.CreateProject();
            long srid = store.Repository.GetOrCreateSRS(store.Projection);
            Assert.Equal(32633, srid);
            // Asking again for the same EPSG code returns the existing id and does not add a
            // duplicate.
            Assert.Equal(srid, store.Repository.GetOrCreateSRS(new UIBase.Projection(32633)));
            long local = store.Repository.GetOrCreateSRS(new UIBase.Projection(10, 50));
            Assert.NotEqual(srid, local);

            var layer = store.Repository.CreateOrUpdate(new Project3DMLFeatureLayer(project.Id) { Name = "blocks" });
            // The first feature layer of a project gets index 0.
            Assert.Equal(0, layer.Index);
            var attributes = new List<Tuple<string, Type>> { Tuple.Create("name", typeof(string)), Tuple.Create("height", typeof(double)) };
            store.Repository.CreateFeatureLayerTable(new Project3DMLFeatureLayerTableDefinition { FeatureLayer = layer, Attributes = attributes, GeometryType = GeometryType.Polygon, Srid = srid });

            var written = new FeatureDbWriter(store.Driver, layer).UploadFeatures(new[] { Square(0, 0, 0, "a"), Square(1, 100, 100, "b") }, attributes, srid);
            Assert.Equal(2, written);
            store.Repository.CreateSpatialIndex(layer);

            var reader = new FeatureDbReader(store.Driver);
            Assert.Equal(2, reader.GetFeatures(layer).Count());
            // Only the square at 100..110 meets this box.
            var found = reader.GetFeatures(layer, new Box2D { MinX = 95, MinY = 95, MaxX = 120, MaxY = 120 }).Single();
            Assert.Equal("b", found.Attributes["name"]);
            Assert.Equal(12.5, found.Attributes["height"]);
            Assert.Equal(40, found.GeomLen);
            Assert.Equal(110, found.MaxX);
            Assert.Equal(1, reader.GetFeatureCount(layer, srid, new Box2D { MinX = -5, MinY = -5, MaxX = 5, MaxY = 5 }));

            var definition = store.Repository.GetProjectFeatureLayerTableDefinition(layer);
            Assert.Equal(GeometryType.Polygon, definition.GeometryType);
            Assert.Equal(srid, definition.Srid);
            Assert.Equal(new[] { "name", "height" }, definition.Attributes.Select(a => a.Item1));
            Assert.Equal(new[] { typeof(string), typeof(double) }, definition.Attributes.Select(a => a.Item2));

            var state = new ResumeStateDbReader(store.Driver).GetResumeState(layer);
            // Resume state for this first feature layer is looked up under "Classification_0".
            var resume = new ResumeInfo(state, "Classification_0");
            Assert.Equal(2, state.Count);
            // The largest completed item id comes from FIDs 0 and 1. A lookup answers -1 for an
            // item not yet completed.
            Assert.Equal(1, resume.GetMaxSequentialId());
            Assert.NotEqual(-1, resume.GetCompletedId("1"));

            // A feature without an id is numbered by the store and keeps its length too.
            new FeatureDbWriter(store.Driver, layer).UploadFeatures(new[] { Square(-1, 200, 200, "c") }, attributes, srid);
            Assert.Equal(40, reader.GetFeatures(layer, new Box2D { MinX = 195, MinY = 195, MaxX = 220, MaxY = 220 }).Single().GeomLen);

            store.Repository.Delete(layer);
            Assert.Empty(store.Repository.GetProjectFeatureLayers(project.Id));
            // Deleting the layer drops its feature table as well as its registry row.
            Assert.False(store.TableExists(layer.TableName));
        }
    }
}
