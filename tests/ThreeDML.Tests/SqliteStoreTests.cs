using System;
using System.IO;
using System.Linq;
using ThreeDML.Db;
using Xunit;

namespace ThreeDML.Tests
{
    public class SqliteStoreTests
    {
        [Fact]
        public void StoreIsCreatedWithSchemaAndPlainFileIsRefusedReadOnly()
        {
            // The store is created on first use, so the schema version and the geometry_columns
            // table exist before any project is added.
            using var store = new TempStore();
            Assert.Equal(new Version(1, 0), store.Driver.SchemaVersion);
            Assert.True(store.TableExists("geometry_columns"));
            // A second, read-only driver on the same file must read the same schema version
            // without writing to it.
            Assert.Equal(new Version(1, 0), new Project3DMLRepository(DbDriver.SQLite(store.Path, readOnly: true)).Driver.SchemaVersion);

            var plain = Path.Combine(store.Folder, "plain.sqlite");
            // SQLite accepts an empty file as an empty database, but it has no 3DML schema. A
            // read-only open cannot add one, so it must be refused with the adapter's message.
            File.WriteAllBytes(plain, Array.Empty<byte>());
            var refused = Assert.Throws<NotSupportedException>(() => new Project3DMLRepository(DbDriver.SQLite(plain, readOnly: true)));
            Assert.Equal(Properties.Strings.DbAdapter_NotValid, refused.Message);
        }

        [Fact]
        public void ProjectsAreCreatedListedUpdatedAndDeletedWithTheirTables()
        {
            using var store = new TempStore();
            var project = store.CreateProject();
            Assert.NotEqual(-1, project.Id);
            // Each project's tables are named by a prefix that ends in its id, so two projects
            // never share tables.
            Assert.EndsWith(project.Id.ToString(), project.TablePrefix);
            foreach (var suffix in new[] { "_Mesh", "_MeshIndex", "_Index" })
            {
                Assert.True(store.TableExists(project.TablePrefix + suffix));
            }

            project.Name = "renamed";
            project.BestResolution = 0.5;
            store.Repository.CreateOrUpdate(project);
            var read = store.Repository.GetProjects().Single();
            Assert.Equal("renamed", read.Name);
            Assert.Equal(0.5, read.BestResolution);
            Assert.Equal(project.Guid, read.Guid);
            // The projection is read back from the stored row, so code 32633 must survive the
            // round trip.
            Assert.Equal(32633, read.Projection.GetAuthorityCode());
            Assert.Equal(project.WKTFull, store.Repository.GetProject(project.Id).WKTFull);

            store.Repository.Delete(project);
            Assert.Empty(store.Repository.GetProjects());
            // Deleting a project drops its tables as well as its row.
            Assert.False(store.TableExists(project.TablePrefix + "_Index"));
        }
    }
}
