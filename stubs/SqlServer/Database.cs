// Stand-in for SQL Server (TDS over SQLite), used by the tests and the example: executes statements on SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Ixrovik.SqlServer
{
    internal enum ColumnKind { NVarChar, Guid, Int, BigInt, Bit, DateTime2, Decimal, Float, RowVersion }

    /// <summary>A result column as sent in COLMETADATA. Size is in characters for nvarchar, -1 for max.</summary>
    internal sealed class ColumnInfo
    {
        public string Name;
        public ColumnKind Kind;
        public int Size;
        public byte Precision;
        public byte Scale;

        /// <summary>The column for a declared SQL Server type such as "nvarchar(450)" or "decimal(18, 6)", or null.</summary>
        public static ColumnInfo FromDeclared(string name, string declared)
        {
            var type = Regex.Match(declared ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+|max)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            if (!type.Success) return null;
            int.TryParse(type.Groups[2].Value, out var first);
            int.TryParse(type.Groups[3].Value, out var second);
            var column = new ColumnInfo { Name = name };
            switch (type.Groups[1].Value.ToLowerInvariant())
            {
                case "uniqueidentifier": column.Kind = ColumnKind.Guid; break;
                case "int": column.Kind = ColumnKind.Int; break;
                case "bigint": column.Kind = ColumnKind.BigInt; break;
                case "bit": column.Kind = ColumnKind.Bit; break;
                case "datetime2": column.Kind = ColumnKind.DateTime2; break;
                case "float": column.Kind = ColumnKind.Float; break;
                case "rowversion": case "timestamp": column.Kind = ColumnKind.RowVersion; break;
                case "decimal": case "numeric":
                    column.Kind = ColumnKind.Decimal;
                    column.Precision = (byte)(first is > 0 and <= 38 ? first : 18);
                    column.Scale = (byte)Math.Min(second, column.Precision);
                    break;
                case "nvarchar": case "nchar": case "varchar": case "char":
                    column.Kind = ColumnKind.NVarChar;
                    // Any size outside 1 to 4000 becomes max, so varchar(8000), a fixed size in
                    // SQL Server, is reported here as max. Every char type is reported as
                    // nvarchar.
                    column.Size = first is > 0 and <= 4000 ? first : -1;
                    break;
                default: return null;
            }
            return column;
        }
    }

    /// <summary>The outcome of one statement: an optional result set, a row count, or an error.</summary>
    internal sealed class StatementResult
    {
        public ColumnInfo[] Columns;
        public List<object[]> Rows;
        public bool HasCount;
        public long Count;
        public ushort Command;
        public string Error;
        public int ErrorNumber;
    }

    /// <summary>One SQLite database shared by all connections; statements run one at a time.</summary>
    internal sealed class Database
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        private readonly object _gate = new object();
        private readonly SqliteConnection _connection;
        private readonly Dictionary<string, string> _identityColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _identity = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, (string Table, string Column)[]> _origins = new Dictionary<string, (string, string)[]>();
        private long _rowVersion;

        public Database(string file)
        {
            _connection = new SqliteConnection("Data Source=" + (file ?? ":memory:"));
            _connection.Open();
            _connection.CreateFunction("newid", () => Guid.NewGuid().ToString("D"));
            _connection.CreateFunction("ix_rowversion", () => ++_rowVersion);
            _connection.CreateFunction("ix_identity", (string table) => _identity[table] = _identity.GetValueOrDefault(table) + 1);
        }

        /// <summary>Runs the module's T-SQL schema as an installer would (existing tables are kept).</summary>
        public void RunSchema(string script)
        {
            lock (_gate)
            {
                foreach (var statement in TSql.Split(script, ';'))
                {
                    if (TSql.FirstWord(statement) == "SET") continue;
                    var text = TSql.CreateTable(TSql.Rewrite(statement, _ => null), (table, column) => _identityColumns[table] = column);
                    using var command = _connection.CreateCommand();
                    command.CommandText = text;
                    command.ExecuteNonQuery();
                }

                LoadTables();
                foreach (var (table, column) in _identityColumns) _identity[table] = Scalar($"SELECT COALESCE(MAX([{column}]), 0) FROM [{table}]");
                foreach (var table in _tables.Keys)
                {
                    if (RowVersionColumn(table) is { } column) _rowVersion = Math.Max(_rowVersion, Scalar($"SELECT COALESCE(MAX([{column}]), 0) FROM [{table}]"));
                }
            }
        }

        /// <summary>Runs each statement of the command text; stops at the first error, which ends the list.</summary>
        public List<StatementResult> Execute(string sql, IDictionary<string, object> parameters)
        {
            var results = new List<StatementResult>();
            lock (_gate)
            {
                foreach (var statement in TSql.Split(sql, ';'))
                {
                    try
                    {
                        results.Add(Run(statement, parameters));
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"sql error: {e.Message}\n  in: {(statement.Length > 300 ? statement.Substring(0, 300) + "..." : statement)}");
                        results.Add(Failure(e));
                        // The batch stops at the first error of any kind, while SQL Server carries
                        // on after statement-level errors such as a key violation.
                        break;
                    }
                }
            }
            return results;
        }

        private StatementResult Run(string statement, IDictionary<string, object> parameters)
        {
            var verb = TSql.FirstWord(statement);
            if (verb == "SET") return new StatementResult(); // session options are no-ops here

            var text = TSql.Rewrite(statement, RowVersionColumn);
            using var command = _connection.CreateCommand();
            command.CommandText = text;
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key.StartsWith('@') ? parameter.Key : "@" + parameter.Key, ToSqlite(parameter.Value));
            }

            var result = new StatementResult
            {
                HasCount = verb is "SELECT" or "INSERT" or "UPDATE" or "DELETE",
                Command = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 },
            };

            using (var reader = command.ExecuteReader())
            {
                if (reader.FieldCount > 0)
                {
                    if (!_origins.TryGetValue(text, out var origins))
                    {
                        // GetSchemaTable is slow (it queries per column), so the source columns are kept per statement text.
                        if (_origins.Count > 1000) _origins.Clear();
                        _origins[text] = origins = reader.GetSchemaTable().Rows.Cast<DataRow>()
                            .Select(row => (row["BaseTableName"] as string, row["BaseColumnName"] as string)).ToArray();
                    }
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }

                    result.Columns = Describe(reader, origins, text, rows);
                    result.Rows = rows.Select(row => row.Select((value, i) => FromSqlite(value, result.Columns[i])).ToArray()).ToList();
                }

                reader.Close();
                result.Count = verb == "SELECT" ? result.Rows?.Count ?? 0 : Math.Max(reader.RecordsAffected, 0);
            }

            if (verb is "CREATE" or "ALTER" or "DROP") LoadTables();
            return result;
        }

        /// <summary>
        /// Result column types: the declared type of the source column; else CAST's type, COUNT as int, or the type of
        /// SUM/MIN/MAX/COALESCE's column; else a declared column of the same name in a table the statement names;
        /// else the values' type (integer bigint, real float, text nvarchar(max), all NULL nvarchar).
        /// </summary>
        private ColumnInfo[] Describe(SqliteDataReader reader, (string Table, string Column)[] origins, string text, List<object[]> rows)
        {
            var tables = _tables.Keys.Where(t => Regex.IsMatch(text, @"(\[|\b)" + Regex.Escape(t) + @"(\]|\b)", RegexOptions.IgnoreCase)).ToList();
            var expressions = TSql.ResultExpressions(text);
            if (expressions?.Count != reader.FieldCount) expressions = null;

            var columns = new ColumnInfo[reader.FieldCount];
            for (var i = 0; i < columns.Length; i++)
            {
                var name = reader.GetName(i);
                var (baseTable, baseColumn) = origins[i];
                var column = baseTable != null && baseColumn != null ? ColumnInfo.FromDeclared(name, DeclaredType(new[] { baseTable }, baseColumn)) : null;
                column ??= FromExpression(name, expressions?[i], tables);
                column ??= ColumnInfo.FromDeclared(name, DeclaredType(tables, name));
                column ??= rows.Select(row => row[i]).FirstOrDefault(value => value is not DBNull) switch
                {
                    long => new ColumnInfo { Name = name, Kind = ColumnKind.BigInt },
                    double => new ColumnInfo { Name = name, Kind = ColumnKind.Float },
                    null => new ColumnInfo { Name = name, Kind = ColumnKind.NVarChar, Size = 4000 },
                    _ => new ColumnInfo { Name = name, Kind = ColumnKind.NVarChar, Size = -1 },
                };
                // SQLite does not enforce lengths, so a string longer than its declared size is
                // stored instead of being rejected as SQL Server would do, and the column is then
                // reported as max.
                if (column.Kind == ColumnKind.NVarChar && column.Size > 0 && rows.Any(row => row[i] is string s && s.Length > column.Size)) column.Size = -1;
                columns[i] = column;
            }
            return columns;
        }

        private ColumnInfo FromExpression(string name, string expression, List<string> tables)
        {
            if (expression == null) return null;
            var cast = Regex.Match(expression, @"^CAST\s*\(.*\s+AS\s+(\w+\s*(?:\([^)]*\))?)\s*\)(\s+(AS\s+)?(\w+|\[[^\]]+\]))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (cast.Success) return ColumnInfo.FromDeclared(name, cast.Groups[1].Value);
            var count = Regex.Match(expression, @"^COUNT(_BIG)?\s*\(", RegexOptions.IgnoreCase);
            if (count.Success) return new ColumnInfo { Name = name, Kind = count.Groups[1].Success ? ColumnKind.BigInt : ColumnKind.Int };

            var aggregate = Regex.Match(expression, @"^(SUM|MIN|MAX|COALESCE)\s*\(\s*(?:\w+\.)?\[?(\w+)\]?\s*[,)]", RegexOptions.IgnoreCase);
            var column = aggregate.Success ? ColumnInfo.FromDeclared(name, DeclaredType(tables, aggregate.Groups[2].Value)) : null;
            if (column?.Kind == ColumnKind.Decimal && aggregate.Groups[1].Value.Equals("SUM", StringComparison.OrdinalIgnoreCase)) column.Precision = 38;
            return column;
        }

        private string DeclaredType(IEnumerable<string> tables, string column)
        {
            foreach (var table in tables)
            {
                if (_tables.TryGetValue(table, out var columns) && columns.TryGetValue(column, out var type)) return type;
            }
            return null;
        }

        private string RowVersionColumn(string table) =>
            _tables.TryGetValue(table, out var columns)
                ? columns.FirstOrDefault(c => c.Value.Equals("rowversion", StringComparison.OrdinalIgnoreCase) || c.Value.Equals("timestamp", StringComparison.OrdinalIgnoreCase)).Key
                : null;

        private void LoadTables()
        {
            var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT m.name, p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (!tables.TryGetValue(reader.GetString(0), out var columns))
                {
                    tables[reader.GetString(0)] = columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                columns[reader.GetString(1)] = reader.GetString(2);
            }
            _tables = tables;
            _origins.Clear();
        }

        private long Scalar(string sql)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>Parameter values in the stored forms: Guid lower-case 'D' text, dates as sortable text, decimals as REAL, bits as 0/1.</summary>
        private static object ToSqlite(object value) => value switch
        {
            null => DBNull.Value,
            Guid guid => guid.ToString("D"),
            DateTime date => date.ToString(DateFormat, CultureInfo.InvariantCulture),
            decimal number => (double)number,
            bool flag => flag ? 1L : 0L,
            _ => value,
        };

        private static object FromSqlite(object value, ColumnInfo column)
        {
            if (value is DBNull) return null;
            var invariant = CultureInfo.InvariantCulture;
            switch (column.Kind)
            {
                case ColumnKind.Guid: return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(Convert.ToString(value, invariant));
                case ColumnKind.Int: return Convert.ToInt32(value, invariant);
                // Row versions come from a counter in this class and are returned as bigint,
                // whereas SQL Server's rowversion is 8 bytes of binary.
                case ColumnKind.BigInt: case ColumnKind.RowVersion: return Convert.ToInt64(value, invariant);
                case ColumnKind.Bit: return Convert.ToInt64(value, invariant) != 0;
                case ColumnKind.Float: return Convert.ToDouble(value, invariant);
                case ColumnKind.DateTime2:
                    var text = Convert.ToString(value, invariant);
                    return DateTime.TryParseExact(text, DateFormat, invariant, DateTimeStyles.None, out var date) ? date : DateTime.Parse(text, invariant);
                case ColumnKind.Decimal:
                    var number = Convert.ToDecimal(value, invariant);
                    // Overflow is detected only when a value is read back, not when it is written.
                    if (column.Precision - column.Scale < 28 && Math.Abs(number) >= (decimal)Math.Pow(10, column.Precision - column.Scale))
                    {
                        throw new OverflowException($"Arithmetic overflow error converting to decimal({column.Precision}, {column.Scale}).");
                    }
                    return number;
                default: return value is double real ? real.ToString("R", invariant) : Convert.ToString(value, invariant);
            }
        }

        private static StatementResult Failure(Exception e)
        {
            var message = e.Message;
            // These texts leave out the object and column names that SQL Server's messages
            // include.
            var (number, text) =
                message.Contains("no such table") ? (208, "Invalid object name.") :
                message.Contains("no such column") ? (207, "Invalid column name.") :
                message.Contains("UNIQUE constraint failed") ? (2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key.") :
                message.Contains("NOT NULL constraint failed") ? (515, "Cannot insert the value NULL into a column that does not allow nulls.") :
                message.Contains("Must add values for") ? (137, "Must declare the scalar variable.") :
                message.Contains("syntax error") ? (102, "Incorrect syntax.") :
                e is OverflowException || e is FormatException || e is InvalidCastException ? (8114, "Conversion failed.") :
                (50000, "Statement failed.");
            return new StatementResult { Error = $"{text} [SQL Server stand-in: {message}]", ErrorNumber = number };
        }
    }
}
