using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ThreeDML.Db.SFS
{
    /// <summary>
    /// Sends one SFS command as an HTTP GET and reads the rows that come back. The projects and their
    /// feature layers come from the service's capabilities document; every other command is sent as
    /// request=Command with the command's name, its table and its parameters as query arguments, and
    /// answered by a DataTable written as XML with its schema. stubs/sfs/PROTOCOL.md writes the format
    /// down.
    /// </summary>
    internal class SFSDbCommandClientHandler
    {
        private static readonly MemoryCache Cache = new MemoryCache();

        private SFSDbCommand Command { get; set; }

        internal IWebDownloader Downloader { get; set; }

        public SFSDbCommandClientHandler(SFSDbCommand command)
        {
            Command = command;
            Downloader = new WebDownloader();
        }

        public DbDataReader GetDataReader()
        {
            switch (Command.SFSCommandText)
            {
                case SFSDbCommands.SelectProjectsQuery:
                    return ToTable(GetCapabilities().Projects).CreateDataReader();
                case SFSDbCommands.GetProjectFeatureLayers:
                    long projectId = DbAdapter.Convert<long>(Command.Parameters["ProjectId"].Value);
                    var layers = GetCapabilities().Projects
                        .Where(p => DbAdapter.Convert<long>(p["Id"]) == projectId)
                        .SelectMany(p => (List<Dictionary<string, object>>)p["FeatureLayers"]);
                    return ToTable(layers).CreateDataReader();
                default:
                    var table = new DataTable();
                    using (var stream = new MemoryStream(Download(CommandUrl())))
                    {
                        table.ReadXml(stream);
                    }
                    return table.CreateDataReader();
            }
        }

        private string Url(string request)
        {
            string url = Command.SFSConnection.ConnectionString;
            return url + (url.Contains("?") ? "&" : "?") + "service=SFS&request=" + request;
        }

        private string CommandUrl()
        {
            var url = new StringBuilder(Url("Command"));
            url.Append("&command=").Append(Uri.EscapeDataString(Command.SFSCommandText.ToString()));
            if (Command.SFSCommandParameter.Length > 0)
            {
                url.Append("&table=").Append(Uri.EscapeDataString(Command.SFSCommandParameter));
            }
            foreach (DbParameter parameter in Command.Parameters)
            {
                url.Append('&').Append(Uri.EscapeDataString(parameter.ParameterName))
                   .Append('=').Append(Uri.EscapeDataString(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture)));
            }
            return url.ToString();
        }

        private byte[] Download(string url)
        {
            return Downloader.DownloadWithTimeout(url, Command.CommandTimeout);
        }

        /// <summary>
        /// The capabilities of the service, read once per URL for the cache's lifetime.
        /// </summary>
        private GetCapabilitiesResponse GetCapabilities()
        {
            string url = Url("GetCapabilities");
            return Cache.GetOrAdd(url, () => new GetCapabilitiesResponse(Encoding.UTF8.GetString(Download(url))));
        }

        /// <summary>
        /// Rows as a table, one column per key of the first row (lists of rows left out).
        /// </summary>
        private static DataTable ToTable(IEnumerable<Dictionary<string, object>> rows)
        {
            var table = new DataTable();
            foreach (var row in rows)
            {
                if (table.Columns.Count == 0)
                {
                    foreach (var kvp in row.Where(kvp => !(kvp.Value is IEnumerable<Dictionary<string, object>>)))
                    {
                        table.Columns.Add(kvp.Key, kvp.Value?.GetType() ?? typeof(object));
                    }
                }
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => row[c.ColumnName]).ToArray());
            }
            return table;
        }
    }
}
