// Stand-in for the SFS service, which can not be had here: a small HTTP server on a loopback port that
// serves a 3DML SQLite store read-only, answering the capabilities request and each SFS command in the
// format PROTOCOL.md describes, with the store's own SQLite queries.
namespace SfsStandIn
{
    using System;
    using System.Collections.Specialized;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using ThreeDML;
    using ThreeDML.Db;

    public sealed class SfsServer : IDisposable
    {
        private static readonly XNamespace Sfs = "http://www.skylineglobe.com/sfs-schema";
        private static readonly XNamespace Ows = "http://www.opengis.net/ows";
        private static readonly string[] RequestArguments = { "service", "request", "command", "table", "layer" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly DbDriver _driver;
        private readonly Project3DMLRepository _repository;

        /// <summary>The service's URL, ending with a slash.</summary>
        public string Url { get; }

        public SfsServer(string storePath)
        {
            _driver = DbDriver.SQLite(storePath, readOnly: true);
            _repository = new Project3DMLRepository(_driver);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/sfs/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            byte[] body;
            try
            {
                body = query["request"] switch
                {
                    "GetCapabilities" => Encoding.UTF8.GetBytes(Capabilities(query["layer"]).ToString()),
                    "Command" => Command(query),
                    _ => throw new ArgumentException("Unknown request: " + query["request"]),
                };
            }
            catch (Exception e)
            {
                var report = new XElement(Ows + "ExceptionReport", new XElement(Ows + "Exception", new XElement(Ows + "ExceptionText", e.Message)));
                body = Encoding.UTF8.GetBytes(report.ToString(SaveOptions.DisableFormatting));
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>The projects the layer names (all of them without a layer).</summary>
        private Project3DML[] Projects(string layer)
        {
            var projects = _repository.GetProjects().Where(p => string.IsNullOrEmpty(layer) || p.Name == layer).ToArray();
            return projects.Length > 0 ? projects : throw new ArgumentException("No mesh layer named " + layer);
        }

        private XElement Capabilities(string layer)
        {
            string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
            return new XElement(Sfs + "Capabilities", Projects(layer).Select(p => new XElement(Sfs + "MeshLayer",
                new XElement(Sfs + "Name", p.Name),
                new XElement(Sfs + "Title", p.Description),
                new XElement(Sfs + "SRS", p.Projection.WKT),
                new XElement(Sfs + "MeshVersion", p.Version),
                new XElement(Sfs + "GUID", p.Guid),
                new XElement(Sfs + "StartMeshIndexId", p.StartMeshIndexId),
                new XElement(Sfs + "BoundingBox", new XAttribute("minx", Number(p.MinX)), new XAttribute("miny", Number(p.MinY)), new XAttribute("minz", Number(p.MinZ)),
                    new XAttribute("maxx", Number(p.MaxX)), new XAttribute("maxy", Number(p.MaxY)), new XAttribute("maxz", Number(p.MaxZ))),
                new XElement(Sfs + "Resolution", new XAttribute("min", Number(p.BestResolution)), new XAttribute("max", Number(p.WorstResolution))),
                _repository.GetProjectFeatureLayers(p.Id).Select(l => new XElement(Sfs + "FeatureLayer",
                    new XElement(Sfs + "Index", l.Index), new XElement(Sfs + "Title", l.Name), new XElement(Sfs + "Name", l.TableName))))));
        }

        /// <summary>
        /// Runs the store's own query for the command, its {0} being the table or the project's table
        /// prefix, with the request's other arguments as parameters.
        /// </summary>
        private byte[] Command(NameValueCollection query)
        {
            var project = Projects(query["layer"]).First();
            string name = query["command"] == "GetIndexAndMeshInBBox" ? nameof(DbAdapter.GetIndexAndMeshInArea) : query["command"];
            var property = typeof(DbAdapter).GetProperty(name) ?? throw new ArgumentException("Unknown command: " + query["command"]);
            string sql = string.Format(CultureInfo.InvariantCulture, (string)property.GetValue(_driver.Adapter), query["table"] ?? project.TablePrefix);

            var table = new DataTable("Rows");
            _driver.Execute(session =>
            {
                using var command = session.Command(sql.Replace("{", "{{").Replace("}", "}}"));
                foreach (string key in query.AllKeys.Where(k => !RequestArguments.Contains(k)))
                {
                    _driver.Adapter.AddParameter(command, Value(query[key]), key);
                }
                using var reader = command.ExecuteReader();
                // A repeated column name (the raw geometry and its WKB) keeps its last value, as the
                // store's own readers do.
                var columns = Enumerable.Range(0, reader.FieldCount).GroupBy(reader.GetName, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).OrderBy(i => i).ToArray();
                foreach (int i in columns)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    table.Rows.Add(columns.Select(reader.GetValue).ToArray());
                }
            });
            if (name == nameof(DbAdapter.GetFeatureTableAttributes))
            {
                // Attribute types go by the SFS store's names; the id and geometry keep theirs.
                foreach (DataRow row in table.Rows)
                {
                    try
                    {
                        row["type"] = SfsTypeName(_driver.Adapter.DBType2Type((string)row["type"]));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            using var stream = new MemoryStream();
            table.WriteXml(stream, XmlWriteMode.WriteSchema);
            return stream.ToArray();
        }

        private static string SfsTypeName(Type type)
        {
            return type == typeof(long) || type == typeof(int) ? "integer"
                : type == typeof(double) ? "double"
                : type == typeof(DateTime) ? "date"
                : "string";
        }

        private static object Value(string text)
        {
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
                return integer;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return number;
            return text;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
