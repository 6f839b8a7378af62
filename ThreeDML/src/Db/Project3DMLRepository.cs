/*
 * Stores and reads 3D project records, their feature layers, spatial reference entries and mesh
 * blobs through a database driver, taking every SQL text from an adapter so the same steps run on
 * several database engines. The constructor builds the schema when the driver reports none. The
 * create paths insert a row, read back the generated id, derive a table name or prefix from that
 * id, and then call Update to write it back, so each created record is written in two
 * transactions. Feature-layer tables are built by CreateFeatureLayerTable and later indexed by
 * CreateSpatialIndex. Most queries get the table name or prefix formatted into the SQL text and
 * take their values as named parameters.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using ThreeDML;
using ThreeDML.Db;
using ThreeDML.FeatureLayer;
using ThreeDML.Properties;

namespace ThreeDML.Db
{
  /// <summary>
  /// Uses the Driver and Adapter supplied by DbAccess: Driver runs the work in a session, with or
  /// without a transaction, and Adapter supplies each SQL text and converts values.
  /// </summary>
  public class Project3DMLRepository : DbAccess
  {
    public Version DbVersion
    {
      get;
      private set;
    }

    /// <summary>
    /// A driver with no schema version has an empty database, so every schema statement is run in
    /// order. A read-only driver cannot do that and is rejected with NotSupportedException instead.
    /// </summary>
    public Project3DMLRepository(DbDriver driver)
      : base(driver)
    {
      if (driver.SchemaVersion == null)
      {
        if (driver.ReadOnly)
        {
          throw new NotSupportedException(Strings.DbAdapter_NotValid);
        }

        Driver.Execute(session =>
        {
          foreach (String querySql in Adapter.CreateSchemaQuery)
          {
            using (var cmd = session.Command(querySql))
            {
              cmd.ExecuteNonQuery();
            }
          }
        });
      }
    }

    /// <summary>
    /// A new Guid is assigned on every call, so updates also replace the stored GUID. An Id of -1
    /// marks a project that has never been saved; any other value is treated as an existing row.
    /// </summary>
    public Project3DML CreateOrUpdate(Project3DML project)
    {
      project.Guid = System.Guid.NewGuid();
      if (project.Id == -1L)
      {
        return this.Create(project);
      }
      else
      {
        return this.Update(project);
      }
    }

    /// <summary>
    /// The same -1 rule as for projects decides between insert and update, but the layer's Guid is
    /// left alone.
    /// </summary>
    public Project3DMLFeatureLayer CreateOrUpdate(Project3DMLFeatureLayer layer)
    {
      if (layer.Id == -1L)
      {
        return this.Create(layer);
      }
      else
      {
        return this.Update(layer);
      }
    }

    /// <summary>
    /// Looks up the spatial reference by authority name and SRID and returns the stored id when
    /// found. If the projection's WKT contains TOWGS84 (in any case), the lookup result is ignored
    /// and a new entry is created. For example, authority SRID 0 with a TOWGS84 WKT leads to asking
    /// the adapter for the next free SRID and inserting with that number.
    /// </summary>
    public long GetOrCreateSRS(UIBase.Projection projection)
    {
      return Driver.ExecuteInTransaction(session =>
      {
        using (var cmd = session.Command(Adapter.GetSpatialReferenceId))
        {
          Adapter.AddParameter(cmd, projection.GetAuthorityName(), "AuthName");
          Adapter.AddParameter(cmd, projection.GetAuthoritySrid(), "AuthSrid");
          object srid = cmd.ExecuteScalar();
          // The WKT is lowercased before the search, so "TOWGS84" and "towgs84" both count. A null
          // WKT counts as no TOWGS84.
          bool isTowgs = projection.WKT is { } && projection.WKT.ToLowerInvariant().Contains("towgs84");
          if (!isTowgs && srid is {} && srid != DBNull.Value)
          {
            return Adapter.To<long>(srid);
          }

          // Projections without a usable authority code (zero or negative) get a generated SRID
          // from the database, not the invalid one.
          var genSrid = projection.GetAuthoritySrid();
          if (genSrid <= 0)
          {
            cmd.CommandText = Adapter.GetNextAvaliableSrid;
            genSrid = Adapter.To<int>(cmd.ExecuteScalar());
          }
          // The same command is reused with fresh parameters; the create query reads them by name.
          cmd.CommandText = Adapter.CreateSpatialReference;
          // The lookup parameters are still bound to the command and must be removed before the
          // insert parameters are added under the same names.
          cmd.Parameters.Clear();
          Adapter.AddParameter(cmd, projection.GetAuthorityName(), "AuthName");
          Adapter.AddParameter(cmd, genSrid, "AuthSrid");
          Adapter.AddParameter(cmd, projection.GetDescription(), "Description");
          // The Oracle adapter's insert takes no Proj4 value, so binding it there would leave an
          // unused parameter.
          if (!(this.Adapter is DbAdapterOracle))
          {
            Adapter.AddParameter(cmd, projection.GetProj4(), "Proj4");
          }
          Adapter.AddParameter(cmd, projection.WKT, "WKT");
          object resultSrid = null;
          try
          {
            resultSrid = cmd.ExecuteScalar();
          }
          catch (SQLiteException)
          {
            // Only SQLite failures are caught, and they are absorbed only when the lookup found a
            // row, which can happen in the TOWGS84 case. The existing id is then returned in place
            // of a new one.
            if (srid is {} && srid != DBNull.Value)
            {
              return Adapter.To<long>(srid);
            }
            // With no existing SRID to fall back on, the failed insert is reported.
            throw;
          }
          // When the insert returns no scalar, the SRID that was bound (authority or generated) is
          // returned as the id.
          return resultSrid is {} ? Adapter.To<long>(resultSrid) : genSrid;
        }
      });
    }


    /// <summary>
    /// Builds one column definition per attribute, appends the FID key column, and creates the
    /// table in one transaction. Attribute renames are written back into
    /// tableDefinition.Attributes, so callers see the column names that were actually stored.
    /// </summary>
    public void CreateFeatureLayerTable(Project3DMLFeatureLayerTableDefinition tableDefinition)
    {
      Driver.ExecuteInTransaction(session =>
      {
        var attrs = new List<string>();

        var pNames = tableDefinition.Attributes != null ? tableDefinition.Attributes.Select(y => y.Item1).ToList() : new List<string>();
        for (int i = 0; i < tableDefinition.Attributes.Count; i++)
        {
          var (name, type) = tableDefinition.Attributes[i];

          // An attribute named like the FID or geometry column (case-insensitive) would clash with
          // the columns the table adds itself, so it is renamed. For example, with attribute A
          // matching the FID name and another attribute "A_": "A_" is taken, so "A_1" is tried and
          // used if free. Only the original names are checked, and at most 255 tries are made.
          if (String.Compare(name, Feature.FID_COLUMN, true) == 0 || String.Compare(name, Feature.GEOMETRY_COLUMN, true) == 0)
          {
            int num = 1;
            String newName = name + "_";
            while (pNames.Any(y => String.Compare(y, newName, true) == 0) && num < 255)
            {
              newName = name + "_" + num;
              num++;
            }
            name = newName;
            tableDefinition.Attributes[i] = new Tuple<string, Type>(name, type);
          }
          // The attribute name is escaped through the adapter because user-supplied names can be
          // reserved words or contain odd characters.
          attrs.Add(this.Adapter.EscapeDbName(name) + " " + this.Adapter.Type2DBType(type));
        }

        // The FID column always goes last and uses the adapter's auto-increment key type. Its name
        // is not escaped.
        attrs.Add(Feature.FID_COLUMN + " " + this.Adapter.Type2DBType(typeof(DbAdapter.AutoIncrementKey)));

        // For Oracle the table script holds several statements separated by '/'. Each is run alone
        // with its trailing ';' removed, and only the third one (index 2) takes the Srid
        // parameter.
        if (this.Adapter is DbAdapterOracle)
        {
          var sqls = this.Adapter.CreateSpatialTable.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
          for (var index = 0; index < sqls.Length; index++)
          {
            var sql = sqls[index];
            using (var cmd = session.Command(sql.TrimEnd(';'), tableDefinition.FeatureLayer.TableName, String.Join(",", attrs)))
            {
              if (index == 2)
              {
                Adapter.AddParameter(cmd, tableDefinition.Srid, "Srid");
              }
              cmd.ExecuteNonQuery();
            }
            
          }
        }
        else
        {
          // For the other adapters a single statement creates the table, taking the geometry type
          // as its enum name and the SRID as parameters.
          using (var cmd = session.Command(Adapter.CreateSpatialTable, tableDefinition.FeatureLayer.TableName, String.Join(",", attrs)))
          {
            Adapter.AddParameter(cmd, tableDefinition.GeometryType.ToString(), "GeometryType");
            Adapter.AddParameter(cmd, tableDefinition.Srid, "Srid");
            cmd.ExecuteNonQuery();
          }
        }
      });
    }

    /// <summary>
    /// Runs without a transaction. Each ';'-separated index statement gets the lowercased table
    /// name and the four bbox values as format arguments. When the adapter needs no bbox, those
    /// values stay 0.
    /// </summary>
    public void CreateSpatialIndex(Project3DMLFeatureLayer layer)
    {
      Driver.Execute(session =>
      {
        double[] bbox = new double[4];
        // For 2d tables where the spatial index is created by updating the table with the bbox
        // we need to fetch the bbox values before performing the next query
        if (Adapter.RequiresBBoxForSpatialIndex)
        {
          // The bbox is read first because the index statements that follow use it.
          using (var cmd = session.Command(Adapter.GetFeatureLayerBBox, layer.TableName.ToLower()))
          using (var reader = cmd.ExecuteReader())
          {
            bbox = this.GetBBoxFromReader(reader);
          }
        }

        var queries = Adapter.CreateSpatialIndex.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var sql in queries)
        {
          using (var cmd = session.Command(sql, layer.TableName.ToLower(), bbox[0], bbox[1], bbox[2], bbox[3]))
          {
            // CommandTimeout is in seconds, so each index statement may run for up to ten minutes.
            cmd.CommandTimeout = 600; // we need to calc the cordinates convertions on the server
            cmd.ExecuteNonQuery();
          }
        }
      });
    }

    /// <summary>
    /// Accepts two result shapes: one row with MinX, MinY, MaxX and MaxY columns, or rows of X/Y
    /// where the first row becomes the min corner and the second the max corner. The array order is
    /// minX, minY, maxX, maxY. Missing rows leave zeros in place.
    /// </summary>
    private double[] GetBBoxFromReader(DbDataReader reader)
    {
      double[] bbox = new double[4];
      if (reader.FieldCount == 4)
      {
        if (reader.Read())
        {
          bbox[0] = Adapter.To<double>(reader["MinX"]);
          bbox[1] = Adapter.To<double>(reader["MinY"]);
          bbox[2] = Adapter.To<double>(reader["MaxX"]);
          bbox[3] = Adapter.To<double>(reader["MaxY"]);
          // A zero-width extent is widened by 0.000001 so the box has an area; MinX = MaxX = 10
          // gives MaxX 10.000001. The same applies to Y.
          if (bbox[0] == bbox[2])
          {
            bbox[2] += 0.000001;
          }

          if (bbox[1] == bbox[3])
          {
            bbox[3] += 0.000001;
          }
        }
      }
      else
      {
        if (reader.Read())
        {
          bbox[0] = Adapter.To<double>(reader["X"]);
          bbox[1] = Adapter.To<double>(reader["Y"]);
        }
        if (reader.Read())
        {
          bbox[2] = Adapter.To<double>(reader["X"]);
          bbox[3] = Adapter.To<double>(reader["Y"]);
        }
      }
      return bbox;
    }

    /// <summary>
    /// Writes every editable layer field by Id and returns the same instance passed in.
    /// </summary>
    private Project3DMLFeatureLayer Update(Project3DMLFeatureLayer layer)
    {
      Driver.ExecuteInTransaction(session =>
      {


        using (var cmd = session.Command(Adapter.UpdateFeatureLayerQuery))
        {
          Adapter.AddParameter(cmd, layer.Name, "Name");
          Adapter.AddParameter(cmd, layer.ProjectId, "ProjectId");
          Adapter.AddParameter(cmd, layer.TableName, "TableName");
          Adapter.AddParameter(cmd, layer.Index, "Idx");
          Adapter.AddParameter(cmd, layer.Id, "Id");
          Adapter.AddParameter(cmd, layer.Tolerance, "Tolerance");
          Adapter.AddParameter(cmd, layer.PredictableLayerUID, "PredictableLayerUID");
          cmd.ExecuteNonQuery();
        }


      });
      return layer;
    }

    /// <summary>
    /// An Index of -2 asks for the first free index. The returned indexes are walked in the order
    /// the query gives them, counting up from 0 until a value does not match: 0,1,3 yields 2, 0,1,2
    /// yields 3, and no rows yields 0.
    /// </summary>
    private Project3DMLFeatureLayer Create(Project3DMLFeatureLayer layer)
    {
      Driver.ExecuteInTransaction(session =>
      {
        if (layer.Index == -2)
        {
          long index = 0;
          using (var cmd = session.Command(this.Adapter.GetFeatureLayerIndexesQuery))
          {
            Adapter.AddParameter(cmd, layer.ProjectId, "ProjectId");
            using (var reader = cmd.ExecuteReader())
            {
              while (reader.Read())
              {
                if (this.Adapter.To<long>(reader[0]) != index)
                {
                  break;
                }
                index++;
              }
            }
          }
          layer.Index = index;
        }

        {
          // The insert writes a provisional table name. The new id comes back either as the scalar
          // or through the adapter's inserted-id parameter, and ExtractInsertedId handles both.
          using (var cmd = session.Command(Adapter.InsertFeatureLayerQuery))
          {
            Adapter.AddParameter(cmd, layer.Name, "Name");
            Adapter.AddParameter(cmd, layer.ProjectId, "ProjectId");
            Adapter.AddParameter(cmd, layer.TableName, "TableName");
            Adapter.AddParameter(cmd, layer.Index, "Idx");
            Adapter.AddParameter(cmd, layer.Tolerance, "Tolerance");
            Adapter.AddParameter(cmd, layer.PredictableLayerUID, "PredictableLayerUID");
            Adapter.AddInsertedIdParam(cmd);
            var insertedId = cmd.ExecuteScalar();
            layer.Id = Adapter.ExtractInsertedId(insertedId, cmd);
          }
        }
      });

      // Hack to generate dynamic table name depends on object id
      var project = this.GetProject(layer.ProjectId);
      // The name joins the project prefix, the adapter's layer prefix and the layer id, with any
      // '-' turned into '_'. For prefix T and id 12 this is "T_" + layer prefix + "12". The id is
      // formatted with the invariant culture.
      layer.TableName = project.TablePrefix + "_" + this.Adapter.FeatureLayerTablePrefix + layer.Id.ToString(CultureInfo.InvariantCulture).Replace("-", "_");
      // The new name is stored in a second transaction, after the insert has already committed.
      this.Update(layer);
      return layer;
    }


    /// <summary>
    /// The rows are read fully into a list before returning. Each row's raw values go to the
    /// Project3DML constructor, so the query's column order must match what that constructor
    /// expects.
    /// </summary>
    public IEnumerable<Project3DML> GetProjects()
    {
      var results = new List<Project3DML>();
      Driver.Execute(session =>
      {
        using (var cmd = session.Command(Adapter.SelectProjectsQuery))
        using (var reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            results.Add(new Project3DML(reader.GetValues()));
          }
        }
      });
      return results;
    }

    /// <summary>
    /// Only the first matching row is used. Null is returned when the id has no row.
    /// </summary>
    public Project3DML GetProject(long id)
    {
      return Driver.Execute(session =>
      {
        using (var cmd = session.Command(Adapter.SelectProjectQuery))
        {
          Adapter.AddParameter(cmd, id, "Id");
          using (var reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return new Project3DML(reader.GetValues());
            }
          }
        }

        return null;
      });
    }

    /// <summary>
    /// Parameters are bound by name, so their order here does not matter. WKTFull is not bound
    /// here, so it keeps the value written at insert.
    /// </summary>
    private Project3DML Update(Project3DML prj)
    {
      return Driver.ExecuteInTransaction(session =>
      {
        using (var cmd = session.Command(Adapter.UpdateProjectQuery))
        {
          Adapter.AddParameter(cmd, prj.Name, "Name");
          Adapter.AddParameter(cmd, prj.TablePrefix, "Prefix");
          Adapter.AddParameter(cmd, prj.MinX, "MinX");
          Adapter.AddParameter(cmd, prj.MaxX, "MaxX");
          Adapter.AddParameter(cmd, prj.MinY, "MinY");
          Adapter.AddParameter(cmd, prj.MaxY, "MaxY");
          Adapter.AddParameter(cmd, prj.MinZ, "MinZ");
          Adapter.AddParameter(cmd, prj.MaxZ, "MaxZ");
          Adapter.AddParameter(cmd, prj.BestResolution, "BestResolution");
          Adapter.AddParameter(cmd, prj.WorstResolution, "WorstResolution");
          // The projection is stored with its vertical part stripped.
          Adapter.AddParameter(cmd, prj.Projection.StripVertical(), "Projection");
          Adapter.AddParameter(cmd, prj.Version, "Version");
          Adapter.AddParameter(cmd, prj.Guid.ToString(), "GUID");
          Adapter.AddParameter(cmd, prj.Tags, "Tags");
          Adapter.AddParameter(cmd, prj.Description, "Description");
          Adapter.AddParameter(cmd, prj.StartMeshIndexId, "StartMeshIndexId");
          Adapter.AddParameter(cmd, prj.CheckSum, "CheckSum");
          Adapter.AddParameter(cmd, (Int32)prj.State, "State");
          Adapter.AddParameter(cmd, prj.EngineVersion, "EngineVersion");
          Adapter.AddParameter(cmd, prj.Id, "Id");
          cmd.ExecuteNonQuery();
          return prj;
        }
      });
    }

    /// <summary>
    /// Inserts the row, sets TablePrefix to the adapter's main prefix plus the new id (id 5 gives
    /// main prefix + "5"), and creates the project's blob tables under that prefix, all in one
    /// transaction.
    /// </summary>
    private Project3DML Create(Project3DML prj)
    {
      Driver.ExecuteInTransaction(session =>
      {
        using (var cmd = session.Command(Adapter.InstertProjectQuery))
        {
          Adapter.AddParameter(cmd, prj.Name, "Name");
          Adapter.AddParameter(cmd, prj.TablePrefix, "Prefix");
          Adapter.AddParameter(cmd, prj.MinX, "MinX");
          Adapter.AddParameter(cmd, prj.MaxX, "MaxX");
          Adapter.AddParameter(cmd, prj.MinY, "MinY");
          Adapter.AddParameter(cmd, prj.MaxY, "MaxY");
          Adapter.AddParameter(cmd, prj.MinZ, "MinZ");
          Adapter.AddParameter(cmd, prj.MaxZ, "MaxZ");
          Adapter.AddParameter(cmd, prj.BestResolution, "BestResolution");
          Adapter.AddParameter(cmd, prj.WorstResolution, "WorstResolution");
          Adapter.AddParameter(cmd, prj.Projection.StripVertical(), "Projection");
          Adapter.AddParameter(cmd, prj.Version, "Version");
          Adapter.AddParameter(cmd, prj.Guid.ToString(), "GUID");
          Adapter.AddParameter(cmd, prj.Tags, "Tags");
          Adapter.AddParameter(cmd, prj.Description, "Description");
          Adapter.AddParameter(cmd, prj.StartMeshIndexId, "StartMeshIndexId");
          Adapter.AddParameter(cmd, (Int32)prj.State, "State");
          Adapter.AddParameter(cmd, prj.CheckSum, "CheckSum");
          Adapter.AddParameter(cmd, prj.EngineVersion, "EngineVersion");
          Adapter.AddParameter(cmd,  prj.WKTFull, "WKTFull");
          Adapter.AddInsertedIdParam(cmd);
          var insertedId = cmd.ExecuteScalar();
          prj.Id = Adapter.ExtractInsertedId(insertedId, cmd);
          prj.TablePrefix = Adapter.MainTablePrefix + prj.Id.ToString();
        }

        foreach (var createTableSql in Adapter.CreateBlobTables)
        {
          using (var cmd = session.Command(createTableSql, prj.TablePrefix))
          {
            cmd.ExecuteNonQuery();
          }
        }
      });

      // The insert stored the caller's prefix, so Update runs in its own transaction to write the
      // derived prefix along with all other fields.
      this.Update(prj);

      return prj;
    }

    /// <summary>
    /// Deletes the layer row and drops both its feature table and its "_SpatialIndex" table in one
    /// transaction.
    /// </summary>
    public void Delete(Project3DMLFeatureLayer layer)
    {
      Driver.ExecuteInTransaction(session =>
      {
        using (var cmd = session.Command(Adapter.DeleteFeatureLayerQuery))
        {
          Adapter.AddParameter(cmd, layer.Id, "Id");
          cmd.ExecuteNonQuery();
        }

        using (var cmd = session.Command(Adapter.DropTableQuery, layer.TableName))
        {
          cmd.ExecuteNonQuery();
        }

        using (var cmd = session.Command(Adapter.DropTableQuery, layer.TableName + "_SpatialIndex"))
        {
          cmd.ExecuteNonQuery();
        }
      });
    }

    /// <summary>
    /// Drops the project's "_Mesh", "_MeshIndex" and "_Index" tables and every layer table, then
    /// deletes the project row. The layer list is read through GetProjectFeatureLayers, which runs
    /// its own Driver.Execute.
    /// </summary>
    public void Delete(Project3DML project)
    {
      Driver.ExecuteInTransaction(session =>
      {
        foreach (var postfix in new[] { "_Mesh", "_MeshIndex", "_Index" })
        {
          using (var cmd = session.Command(Adapter.DropTableQuery, project.TablePrefix + postfix))
          {
            cmd.ExecuteNonQuery();
          }
        }
        foreach (var layer in this.GetProjectFeatureLayers(project.Id))
        {
          using (var cmd = session.Command(Adapter.DropTableQuery, layer.TableName))
          {
            cmd.ExecuteNonQuery();
          }
        }

        using (var cmd = session.Command(Adapter.DeleteProjectQuery))
        {
          Adapter.AddParameter(cmd, project.Id, "Id");
          cmd.ExecuteNonQuery();
        }
      });
    }

    /// <summary>
    /// Returns the project's layers as a materialized list, one Project3DMLFeatureLayer built from
    /// each row's values.
    /// </summary>
    public IEnumerable<Project3DMLFeatureLayer> GetProjectFeatureLayers(long projectId)
    {
      var results = new List<Project3DMLFeatureLayer>();
      Driver.Execute(session =>
      {
        using (var cmd = session.Command(Adapter.GetProjectFeatureLayers))
        {
          Adapter.AddParameter(cmd, projectId, "ProjectId");
          using (var reader = cmd.ExecuteReader())
          {
            while (reader.Read())
            {
              results.Add(new Project3DMLFeatureLayer(reader.GetValues()));
            }
          }
        }
      });
      return results;
    }

    /// <summary>
    /// Null is returned when no layer has the given id.
    /// </summary>
    public Project3DMLFeatureLayer GetProjectFeatureLayer(long featureLayerId)
    {
      return Driver.Execute(session =>
      {
        using (var cmd = session.Command(Adapter.GetProjectFeatureLayer))
        {
          Adapter.AddParameter(cmd, featureLayerId, "FeatureLayerId");
          using (var reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return new Project3DMLFeatureLayer(reader.GetValues());
            }
          }
        }
        return null;
      });
    }

    /// <summary>
    /// A caller-supplied connection is used directly, so several reads can share it. The prefix is
    /// then formatted into the query with the invariant culture and the "id" parameter is built by
    /// hand. Without one, the read goes through the driver. The scalar is cast to byte[].
    /// </summary>
    public async Task<byte[]> GetMesh(Project3DML project, long id, DbConnection dbConnection = null)
    {
      if (dbConnection is {} connection)
      {
        await using (var cmd = connection.CreateCommand())
        {
          cmd.CommandText = String.Format(CultureInfo.InvariantCulture, this.Adapter.GetMeshQuery, project.TablePrefix);
          var idParam = cmd.CreateParameter();
          idParam.ParameterName = "id";
          idParam.Value = id;
          cmd.Parameters.Add(idParam);
          return (byte[])await cmd.ExecuteScalarAsync();
        }
      }
      else
      {
        return await this.Driver.ExecuteAsync(async session =>
        {
          await using (var cmd = session.Command(this.Adapter.GetMeshQuery, project.TablePrefix))
          {
            Adapter.AddParameter(cmd, id, "id");
            return (byte[])await cmd.ExecuteScalarAsync();
          }
        });
      }
      
    }

    /// <summary>
    /// Reads one mesh-index blob by id from the project's prefixed table.
    /// </summary>
    public async Task<byte[]> GetMeshIndex(Project3DML project, long id)
    {
      return await Driver.ExecuteAsync(async session =>
      {
        await using (var cmd = session.Command(Adapter.GetMeshIndexQuery, project.TablePrefix))
        {
          Adapter.AddParameter(cmd, id, "id");
          return (byte[])await cmd.ExecuteScalarAsync();
        }
      });
    }

    /// <summary>
    /// Reads only the first row's Min and Max and returns them in that order.
    /// </summary>
    public Double[] GetProjectResolutionRange(Project3DML project)
    {
      return Driver.Execute(session =>
      {
        using (var cmd = session.Command(Adapter.GetProjectResolutionRange, project.TablePrefix))
        {
          using (var reader = cmd.ExecuteReader())
          {
            reader.Read();
            return new[] { Adapter.To<double>(reader["Min"]), Adapter.To<double>(reader["Max"]) };
          }
        }
      });
    }

    /// <summary>
    /// The order is MinX, MaxX, MinY, MaxY, MinZ, MaxZ, which differs from the min-corner,
    /// max-corner order used by GetBBoxFromReader.
    /// </summary>
    public Double[] GetProjectBBox(Project3DML project, bool treeDataOnly)
    {
      return Driver.Execute(session =>
      {
        // treeDataOnly chooses between the adapter's two bbox queries.
        var query = treeDataOnly ? Adapter.GetProjectBBoxTreeDataOnly : Adapter.GetProjectBBox;
        using (var cmd = session.Command(query, project.TablePrefix))
        {
          using (var reader = cmd.ExecuteReader())
          {
            reader.Read();
            return new[] { Adapter.To<double>(reader["MinX"]), Adapter.To<double>(reader["MaxX"]), Adapter.To<double>(reader["MinY"]), Adapter.To<double>(reader["MaxY"]), Adapter.To<double>(reader["MinZ"]), Adapter.To<double>(reader["MaxZ"]) };
          }
        }
      });
    }

    /// <summary>
    /// Rebuilds the table definition from the database: the user attribute columns (the FID and
    /// geometry columns are skipped), the SRID, and the geometry type. The table name is both
    /// formatted into the SQL and bound as the TableName parameter.
    /// </summary>
    public Project3DMLFeatureLayerTableDefinition GetProjectFeatureLayerTableDefinition(Project3DMLFeatureLayer featureLayer)
    {
      return Driver.Execute(session =>
      {
        var result = new Project3DMLFeatureLayerTableDefinition
        {
          FeatureLayer = featureLayer
        };
        using (DbCommand cmd = session.Command(this.Adapter.GetFeatureTableAttributes, featureLayer.TableName))
        using (DbDataReader reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
            var name = (String)reader["Name"];
            if (!name.Equals(Feature.FID_COLUMN, StringComparison.CurrentCultureIgnoreCase) && !name.Equals(Feature.GEOMETRY_COLUMN, StringComparison.CurrentCultureIgnoreCase))
            {
              // Each column's database type name is mapped back to a .NET type through the
              // adapter.
              result.Attributes.Add(new Tuple<String, Type>(name, this.Adapter.DBType2Type((String)reader["Type"])));
            }
          }
        }

        using (DbCommand cmd = session.Command(this.Adapter.GetFeatureTableSrid, featureLayer.TableName))
        {
          Adapter.AddParameter(cmd, featureLayer.TableName, "TableName");
          result.Srid = this.Adapter.To<long>(cmd.ExecuteScalar());
        }

        using (DbCommand cmd = session.Command(this.Adapter.GetFeatureTableGeometryType, featureLayer.TableName))
        {
          Adapter.AddParameter(cmd, featureLayer.TableName, "TableName");
          // The stored geometry type text is parsed case-insensitively into the GeometryType enum.
          result.GeometryType = (ThreeDML.FeatureLayer.GeometryType)Enum.Parse(typeof(ThreeDML.FeatureLayer.GeometryType), (String)cmd.ExecuteScalar(), true);
        }

        return result;
      });
    }

    /// <summary>
    /// Resets the sequences of the project's blob tables and, when the adapter defines a
    /// feature-table reset, those of every layer table, all in one transaction.
    /// </summary>
    public void ResetSequences(Project3DML project)
    {
      Driver.ExecuteInTransaction(session =>
      {
        foreach (String querySql in this.Adapter.ResetBlobTablesSequences)
        {
          using (DbCommand cmd = session.Command(querySql, project.TablePrefix))
          {
            cmd.ExecuteNonQuery();
          }
        }

        if (String.IsNullOrEmpty(Adapter.ResetFeatureTableSequence))
        {
          // This return leaves only the lambda, so the transaction still completes after the blob
          // table resets.
          return;
        }

        foreach (Project3DMLFeatureLayer featureLayer in this.GetProjectFeatureLayers(project.Id))
        {
          using (DbCommand cmd = session.Command(this.Adapter.ResetFeatureTableSequence, featureLayer.TableName))
          {
            cmd.ExecuteNonQuery();
          }
        }
      });
    }



    /// <summary>
    /// Returns 0 when the SRID query yields no value at all; otherwise the scalar is converted to
    /// long.
    /// </summary>
    internal long GetSrid(Project3DMLFeatureLayer featureLayer)
    {
      return Driver.Execute(session =>
      {
        using (DbCommand cmd = session.Command(this.Adapter.GetFeatureTableSrid, featureLayer.TableName))
        {
          Adapter.AddParameter(cmd, featureLayer.TableName, "TableName");
          var srid = cmd.ExecuteScalar();
          if (srid == null)
          {
            return 0;
          }

          return this.Adapter.To<long>(srid);
        }
      });
    }
  }
}
