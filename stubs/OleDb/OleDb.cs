// Stand-in for Microsoft's Jet OLE DB provider, which does not exist off Windows (Mono's own
// System.Data.OleDb is not implemented). Compiled into the library off Windows, these classes run
// the library's Jet SQL on SQLite through Mono.Data.Sqlite, with only the members that the library
// and OleDbHelper call.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;
        private readonly String path;

        public OleDbConnection(String connectionString)
        {
            Match source = Regex.Match(connectionString, @"Data source=([^;]*)", RegexOptions.IgnoreCase);
            path = source.Groups[1].Value.Trim().Replace('\\', Path.DirectorySeparatorChar);
            Sqlite = new SqliteConnection("Data Source=" + path);
        }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        /// <summary>Opens the database; one that does not exist yet is created from the .sql script beside it.</summary>
        public void Open()
        {
            Boolean created = !File.Exists(path);
            Sqlite.Open();
            if (created)
            {
                using (SqliteCommand command = new SqliteCommand(File.ReadAllText(Path.ChangeExtension(path, ".sql")), Sqlite))
                    command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }

    public sealed class OleDbParameter
    {
        internal readonly Object Value;

        public OleDbParameter(String name, Object value)
        {
            Value = value;
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly SqliteCommand command;
        internal readonly String Text;

        public OleDbCommand(String commandText, OleDbConnection connection)
        {
            Text = commandText;
            // Jet's TOP n and @@IDENTITY in SQLite's words
            String sql = Regex.Replace(commandText, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, "@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
            // OLE DB binds parameters by position, whatever their names
            Int32 position = 0;
            sql = Regex.Replace(sql, @"@\w+", match => "@p" + position++);
            command = new SqliteCommand(sql, connection.Sqlite);
        }

        public CommandType CommandType { get; set; }

        public List<OleDbParameter> Parameters { get; } = new List<OleDbParameter>();

        private SqliteCommand Bound()
        {
            command.Parameters.Clear();
            for (Int32 i = 0; i < Parameters.Count; i++)
                command.Parameters.AddWithValue("@p" + i, Parameters[i].Value);
            return command;
        }

        public Int32 ExecuteNonQuery()
        {
            return Bound().ExecuteNonQuery();
        }

        public Object ExecuteScalar()
        {
            return Jet(Bound().ExecuteScalar());
        }

        /// <summary>Jet's integers are 32-bit.</summary>
        internal static Object Jet(Object value)
        {
            return value is Int64 ? (Object)Convert.ToInt32(value) : value;
        }

        internal IDataReader ExecuteReader()
        {
            return Bound().ExecuteReader();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public sealed class OleDbDataAdapter
    {
        private readonly OleDbCommand selectCommand;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        /// <summary>
        /// Fills one table. Like Jet, SELECT * over a join names a column that two tables share
        /// as alias.Column.
        /// </summary>
        public Int32 Fill(DataSet dataSet)
        {
            DataTable table = dataSet.Tables.Add();
            MatchCollection aliases = Regex.Matches(selectCommand.Text, @"\b(?:FROM|JOIN)\s+(\w+)\s+(\w+)", RegexOptions.IgnoreCase);
            using (IDataReader reader = selectCommand.ExecuteReader())
            {
                DataTable schema = reader.GetSchemaTable();
                for (Int32 i = 0; i < reader.FieldCount; i++)
                {
                    String name = reader.GetName(i);
                    if (schema.Select(String.Format("ColumnName = '{0}'", name)).Length > 1)
                    {
                        String baseTable = schema.Rows[i]["BaseTableName"].ToString();
                        foreach (Match alias in aliases)
                            if (String.Equals(alias.Groups[1].Value, baseTable, StringComparison.OrdinalIgnoreCase))
                                baseTable = alias.Groups[2].Value;
                        name = baseTable + "." + name;
                    }
                    Type type = reader.GetFieldType(i);
                    table.Columns.Add(name, type == typeof(Int64) ? typeof(Int32) : type);
                }
                while (reader.Read())
                {
                    Object[] values = new Object[reader.FieldCount];
                    for (Int32 i = 0; i < values.Length; i++)
                        values[i] = OleDbCommand.Jet(reader.GetValue(i));
                    table.Rows.Add(values);
                }
            }
            return table.Rows.Count;
        }
    }
}
