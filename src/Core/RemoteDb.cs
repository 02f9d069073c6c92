/*
 * These classes let System.Data code run SQL on a remote server, with every operation sent as a
 * JSON POST. RemoteDb owns the HttpClient and turns every failure into InvalidOperationException.
 * RemoteConnection opens a server-side session on first use, and every command and transaction on
 * that connection sends the same session id. Commands send the SQL text plus parameters encoded by
 * DbWire as [tag, value] pairs. Reader results are rebuilt into a typed DataTable in memory and
 * read through NamedReader. Transactions are begin, commit and rollback calls against the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObdeTec.Core
{
    /// <summary>Wire format of a single value: a [tag, value] pair.</summary>
    public static class DbWire
    {
        /// <summary>
        /// Tags: "n" is null, "i" is a 64-bit integer (bools become 1/0 and enums their numeric
        /// value), "d" is a double, "b" is Base64 bytes, and "s" is text. DateTime travels as
        /// "yyyy-MM-dd HH:mm:ss" text because there is no date tag.
        /// </summary>
        public static object?[] Encode(object? v) => v switch
        {
            null or DBNull => new object?[] { "n", null },
            bool b => new object?[] { "i", b ? 1L : 0L },
            byte or sbyte or short or ushort or int or uint or long => new object?[] { "i", Convert.ToInt64(v, CultureInfo.InvariantCulture) },
            ulong u => new object?[] { "i", (long)u },
            float or double or decimal => new object?[] { "d", Convert.ToDouble(v, CultureInfo.InvariantCulture) },
            byte[] bytes => new object?[] { "b", Convert.ToBase64String(bytes) },
            DateTime d => new object?[] { "s", d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
            Enum e => new object?[] { "i", Convert.ToInt64(e, CultureInfo.InvariantCulture) },
            _ => new object?[] { "s", Convert.ToString(v, CultureInfo.InvariantCulture) }
        };

        /// <summary>
        /// Expects a two-element array. Any tag other than i, d, s or b, including "n", decodes to
        /// DBNull.Value. Dates therefore come back as strings.
        /// </summary>
        public static object Decode(JsonElement e)
        {
            var value = e[1];
            return e[0].GetString() switch
            {
                "i" => value.GetInt64(),
                "d" => value.GetDouble(),
                "s" => value.GetString()!,
                "b" => Convert.FromBase64String(value.GetString()!),
                _ => DBNull.Value
            };
        }
    }

    /// <summary>Client side of <see cref="DbServer"/>: one POST per command.</summary>
    public sealed class RemoteDb
    {
        private readonly System.Net.Http.HttpClient _http;
        public string Server { get; }

        public RemoteDb(string server, string key)
        {
            Server = server;
            string baseAddr = server.StartsWith("http") ? server : "http://" + server;
            _http = new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(baseAddr.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(30)
            };
            _http.DefaultRequestHeaders.Add("X-Key", key ?? "");
        }

        /// <summary>
        /// Blocks the caller until the POST completes. The order of checks matters. A transport
        /// failure or the 30-second timeout gives the Unreachable message. A body that is not JSON
        /// gives BadAnswer, even on an error status. Only then is the status checked: on failure
        /// the message is the JSON "error" property or the status name, and a 401 is always
        /// replaced by the BadKey text. The root is cloned so the result stays usable on its own.
        /// </summary>
        public JsonElement Call(string path, object body)
        {
            System.Net.Http.HttpResponseMessage r;
            try { r = _http.PostAsJsonAsync(path, body).GetAwaiter().GetResult(); }
            catch (Exception e) { throw new InvalidOperationException(L.T("Network.Unreachable", Server) + "\n" + e.Message, e); }

            string text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JsonElement doc;
            try { doc = JsonDocument.Parse(text).RootElement.Clone(); }
            catch { throw new InvalidOperationException(L.T("Network.BadAnswer", Server)); }

            if (!r.IsSuccessStatusCode)
            {
                string msg = doc.TryGetProperty("error", out var e) ? e.GetString() : r.StatusCode.ToString();
                if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) msg = L.T("Network.BadKey");
                throw new InvalidOperationException(msg);
            }
            return doc;
        }

        /// <summary>Raw file download.</summary>
        public byte[] Download(string path)
        {
            // Posts no body and returns the raw bytes. On a failure status, the response text
            // becomes the exception message.
            var r = _http.PostAsync(path, null).GetAwaiter().GetResult();
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>A new database connection (its own server-side SQL connection).</summary>
        public RemoteConnection Connect() => new(this);
    }

    /// <summary>
    /// Open only changes the reported state; no request is made until a session is needed.
    /// ConnectionString ignores assignment and always reports the server address.
    /// </summary>
    public sealed class RemoteConnection : System.Data.Common.DbConnection
    {
        private readonly RemoteDb _db;
        private string? _session;
        private System.Data.ConnectionState _state;
        internal RemoteTransaction? Current;

        public RemoteConnection(RemoteDb db) => _db = db;

        /// <summary>
        /// The session is created by the first command or transaction through "db/open". It is
        /// cached until Close, so all work on this connection runs in one server session.
        /// </summary>
        internal string Session => _session ??= _db.Call("db/open", new { }).GetProperty("session").GetString()!;

        internal JsonElement Call(string path, object body) => _db.Call(path, body);

        public override string ConnectionString { get => _db.Server; set { } }
        public override string Database => "todos";
        public override string DataSource => _db.Server;
        public override string ServerVersion => "TODOS";
        public override System.Data.ConnectionState State => _state;

        public override void ChangeDatabase(string databaseName) { }
        public override void Open() => _state = System.Data.ConnectionState.Open;

        /// <summary>
        /// Errors from "db/close" are swallowed so Close and Dispose never throw. The session id is
        /// dropped either way, so any later command opens a fresh session.
        /// </summary>
        public override void Close()
        {
            if (_session != null)
            {
                try { _db.Call("db/close", new { session = _session }); } catch { }
                _session = null;
            }
            _state = System.Data.ConnectionState.Closed;
        }

        /// <summary>
        /// The requested isolation level is not sent, and the transaction always reports
        /// Serializable. Current records the open transaction until commit or rollback clears it.
        /// </summary>
        protected override System.Data.Common.DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
        {
            _db.Call("db/begin", new { session = Session });
            return Current = new RemoteTransaction(this);
        }

        protected override System.Data.Common.DbCommand CreateDbCommand() => new RemoteCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class RemoteTransaction : System.Data.Common.DbTransaction
    {
        private readonly RemoteConnection _c;
        private bool _done;
        public RemoteTransaction(RemoteConnection c) => _c = c;

        protected override System.Data.Common.DbConnection DbConnection => _c;
        public override System.Data.IsolationLevel IsolationLevel => System.Data.IsolationLevel.Serializable;

        /// <summary>
        /// Exceptions propagate here and _done stays false on failure, so disposing the transaction
        /// afterwards still attempts a rollback.
        /// </summary>
        public override void Commit()
        {
            _c.Call("db/commit", new { session = _c.Session });
            _done = true; _c.Current = null;
        }

        /// <summary>
        /// Repeat calls do nothing, and server errors are swallowed, so rollback never throws.
        /// </summary>
        public override void Rollback()
        {
            if (_done) return;
            try { _c.Call("db/rollback", new { session = _c.Session }); } catch { }
            _done = true; _c.Current = null;
        }

        /// <summary>
        /// Disposing an uncommitted transaction rolls it back, so a "using" block without Commit
        /// undoes its work.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_done) Rollback();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Only CommandText, the parameters and the connection's session are sent. The timeout, command
    /// type and assigned transaction are kept locally; transactional scope comes from the session
    /// alone.
    /// </summary>
    public sealed class RemoteCommand : System.Data.Common.DbCommand
    {
        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override System.Data.CommandType CommandType { get; set; } = System.Data.CommandType.Text;
        public override System.Data.UpdateRowSource UpdatedRowSource { get; set; }
        public override bool DesignTimeVisible { get; set; }
        protected override System.Data.Common.DbConnection? DbConnection { get; set; }
        private readonly RemoteParameters _params = new();
        protected override System.Data.Common.DbParameterCollection DbParameterCollection => _params;
        protected override System.Data.Common.DbTransaction? DbTransaction { get; set; }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override System.Data.Common.DbParameter CreateDbParameter() => new RemoteParameter();

        /// <summary>
        /// Throws if no connection is set or if it is another provider's connection.
        /// </summary>
        private RemoteConnection Conn => (RemoteConnection)DbConnection!;

        /// <summary>
        /// The mode picks the shape of the server's answer: a count, one value, or columns and
        /// rows. Each parameter is sent as [name, [tag, value]].
        /// </summary>
        private JsonElement Run(string mode) => Conn.Call("db/exec", new
        {
            session = Conn.Session,
            sql = CommandText,
            mode,
            args = _params.Items.Select(p => new object?[] { p.ParameterName, DbWire.Encode(p.Value) }).ToArray()
        });

        public override int ExecuteNonQuery()
            => Run("nonquery").GetProperty("n").GetInt32();

        public override object? ExecuteScalar()
            => DbWire.Decode(Run("scalar").GetProperty("value"));

        /// <summary>
        /// The whole result set is read into memory at once, and the behavior flags are ignored.
        /// </summary>
        protected override System.Data.Common.DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
        {
            var res = Run("reader");
            var names = res.GetProperty("columns").EnumerateArray().Select(x => x.GetString()!).ToList();
            var rows = res.GetProperty("rows").EnumerateArray()
                .Select(r => r.EnumerateArray().Select(DbWire.Decode).ToArray()).ToList();

            // Build a proper typed table so DataTableReader gives correct values.
            var dt = new System.Data.DataTable();
            for (int i = 0; i < names.Count; i++)
            {
                // Column types are inferred from the non-null values. All long gives long; a mix
                // of long and double gives double; all byte[] gives byte[]. Anything else, or an
                // all-null column, gives string. For example, values 1, 2.5 and null make a double
                // column.
                var vals = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
                Type t = vals.Count == 0 ? typeof(string)
                    : vals.All(v => v is long) ? typeof(long)
                    : vals.All(v => v is long || v is double) ? typeof(double)
                    : vals.All(v => v is byte[]) ? typeof(byte[])
                    : typeof(string);
                // DataTable needs unique column names, so a repeated "Id" becomes "Id_1", "Id_2"
                // and so on. NamedReader still reports the original names.
                string name = names[i]; int k = 1; while (dt.Columns.Contains(name)) name = names[i] + "_" + (k++);
                dt.Columns.Add(name, t);
                // Row values are converted to the chosen column type before the rows are added.
                // Longs are widened in double columns, and non-text values are turned into
                // invariant text in string columns.
                if (t == typeof(double)) foreach (var r in rows) if (r[i] is long l) r[i] = (double)l;
                if (t == typeof(string)) foreach (var r in rows) if (r[i] is not DBNull and not string)
                        r[i] = Convert.ToString(r[i], System.Globalization.CultureInfo.InvariantCulture);
            }
            foreach (var r in rows) dt.Rows.Add(r);
            return new NamedReader(dt.CreateDataReader(), names);
        }
    }

    /// <summary>DataTableReader with name-based access, case-insensitive.</summary>
    internal sealed class NamedReader : System.Data.Common.DbDataReader
    {
        private readonly System.Data.DataTableReader _r;
        private readonly List<string> _names;
        public NamedReader(System.Data.DataTableReader r, List<string> names) { _r = r; _names = names; }

        public override string GetName(int ordinal) => _names[ordinal];
        /// <summary>
        /// Matches the server's original names without regard to case, and the first match wins, so
        /// a duplicated "Id" resolves to its first column. Names that are not found fall back to
        /// the DataTableReader's own lookup, which also knows the renamed "Id_1" columns.
        /// </summary>
        public override int GetOrdinal(string name)
        {
            int i = _names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? _r.GetOrdinal(name) : i;
        }
        public override object this[int ordinal] => _r[ordinal];
        public override object this[string name] => _r[GetOrdinal(name)];
        public override int Depth => 0;
        public override int FieldCount => _r.FieldCount;
        public override bool HasRows => _r.HasRows;
        public override bool IsClosed => _r.IsClosed;
        /// <summary>
        /// The reader never reports an affected-row count.
        /// </summary>
        public override int RecordsAffected => -1;
        /// <summary>
        /// Typed getters convert the stored value rather than cast it, so a long column can be read
        /// as int or bool. GetDateTime parses the date text with the invariant culture.
        /// </summary>
        public override bool GetBoolean(int i) => Convert.ToBoolean(_r.GetValue(i));
        public override byte GetByte(int i) => Convert.ToByte(_r.GetValue(i));
        public override long GetBytes(int i, long o, byte[]? b, int bo, int l) => _r.GetBytes(i, o, b, bo, l);
        public override char GetChar(int i) => _r.GetChar(i);
        public override long GetChars(int i, long o, char[]? b, int bo, int l) => _r.GetChars(i, o, b, bo, l);
        public override string GetDataTypeName(int i) => _r.GetDataTypeName(i);
        public override DateTime GetDateTime(int i) => Convert.ToDateTime(_r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int i) => Convert.ToDecimal(_r.GetValue(i));
        public override double GetDouble(int i) => Convert.ToDouble(_r.GetValue(i));
        public override Type GetFieldType(int i) => _r.GetFieldType(i);
        public override float GetFloat(int i) => Convert.ToSingle(_r.GetValue(i));
        public override Guid GetGuid(int i) => _r.GetGuid(i);
        public override short GetInt16(int i) => Convert.ToInt16(_r.GetValue(i));
        public override int GetInt32(int i) => Convert.ToInt32(_r.GetValue(i));
        public override long GetInt64(int i) => Convert.ToInt64(_r.GetValue(i));
        public override string GetString(int i) => Convert.ToString(_r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)!;
        public override object GetValue(int i) => _r.GetValue(i);
        public override int GetValues(object[] values) => _r.GetValues(values);
        public override bool IsDBNull(int i) => _r.IsDBNull(i);
        /// <summary>
        /// Only a single result set is supported.
        /// </summary>
        public override bool NextResult() => false;
        public override bool Read() => _r.Read();
        public override System.Collections.IEnumerator GetEnumerator() => _r.GetEnumerator();
        public override DataTable? GetSchemaTable() => _r.GetSchemaTable();
        protected override void Dispose(bool disposing) { if (disposing) _r.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Only ParameterName and Value are sent to the server. DbType, Direction and Size are kept but
    /// have no effect.
    /// </summary>
    public sealed class RemoteParameter : System.Data.Common.DbParameter
    {
        public override System.Data.DbType DbType { get; set; } = System.Data.DbType.Object;
        public override System.Data.ParameterDirection Direction { get; set; } = System.Data.ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object? Value { get; set; }
        public override void ResetDbType() { DbType = System.Data.DbType.Object; }
    }

    public sealed class RemoteParameters : System.Data.Common.DbParameterCollection
    {
        internal readonly List<System.Data.Common.DbParameter> Items = new();
        public override int Count => Items.Count;
        public override object SyncRoot => Items;
        /// <summary>
        /// Values that are not a DbParameter throw InvalidCastException.
        /// </summary>
        public override int Add(object value) { Items.Add((System.Data.Common.DbParameter)value); return Items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v!); }
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => Items.Contains((System.Data.Common.DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((System.Collections.ICollection)Items).CopyTo(array, index);
        public override System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
        protected override System.Data.Common.DbParameter GetParameter(int index) => Items[index];
        protected override System.Data.Common.DbParameter GetParameter(string name) => Items[IndexOf(name)];
        public override int IndexOf(object value) => Items.IndexOf((System.Data.Common.DbParameter)value);
        public override int IndexOf(string name) => Items.FindIndex(p =>
            string.Equals(p.ParameterName.TrimStart('@', '$', ':'), name.TrimStart('@', '$', ':'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => Items.Insert(index, (System.Data.Common.DbParameter)value);
        public override void Remove(object value) => Items.Remove((System.Data.Common.DbParameter)value);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        public override void RemoveAt(string name) => Items.RemoveAt(IndexOf(name));
        protected override void SetParameter(int index, System.Data.Common.DbParameter value) => Items[index] = value;
        protected override void SetParameter(string name, System.Data.Common.DbParameter value) => Items[IndexOf(name)] = value;
    }
}
