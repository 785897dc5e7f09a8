// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe), which is Windows-only: the classes
// that LINQ to SQL calls, handing the work on to SQLite through Mono.Data.Sqlite. Only the SQL that
// LINQ to SQL sends for the plug-in's model is translated into SQLite's dialect.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() => new SqlCeConnection();
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString) => this.connectionString = connectionString;

        /// <summary>
        /// Creates an empty SQLite file at the Data Source path and overwrites any file already
        /// there, whereas SQL Server Compact creates an .sdf database and throws if the file
        /// already exists.
        /// </summary>
        public void CreateDatabase() => SqliteConnection.CreateFile(SqlCeConnection.FilePath(connectionString));

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;

        internal SqliteConnection Inner { get; } = new SqliteConnection();

        internal static string FilePath(string connectionString) => (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                Inner.ConnectionString = "Data Source=" + FilePath(value);
            }
        }

        public override string Database => Inner.Database;
        public override string DataSource => FilePath(connectionString);
        public override string ServerVersion => "4.0";
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();
        public override void Open() => Inner.Open();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        protected override DbConnection DbConnection => connection;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        /// <summary>
        /// A foreign-key ALTER TABLE is never run and reports 0 rows, so the constraint that SQL
        /// Server Compact would add and enforce does not exist here.
        /// </summary>
        public override int ExecuteNonQuery() => Translated() == null ? 0 : inner.ExecuteNonQuery();
        public override object ExecuteScalar() => Translated() == null ? null : inner.ExecuteScalar();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Translated();
            return new SqlCeDataReader(inner.ExecuteReader(behavior));
        }

        /// <summary>
        /// Puts the command's text into SQLite's dialect; null for a statement SQLite has no use
        /// for (a foreign key added afterwards, which SQLite cannot add and does not enforce).
        /// </summary>
        private string Translated()
        {
            var sql = CommandText;
            if (Regex.IsMatch(sql, @"^\s*ALTER TABLE .* ADD CONSTRAINT .* FOREIGN KEY", RegexOptions.Singleline)) return null;
            // An IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT. The next line then
            // drops the table's separate primary-key constraint, which SQLite would reject as a
            // second primary key, and @@IDENTITY is mapped to last_insert_rowid(); SQL Server
            // Compact runs all three forms as sent.
            sql = Regex.Replace(sql, @"(\[\w+\]) Int NOT NULL IDENTITY", "$1 INTEGER PRIMARY KEY AUTOINCREMENT");
            if (sql.Contains("AUTOINCREMENT")) sql = Regex.Replace(sql, @",\s*CONSTRAINT \[\w+\] PRIMARY KEY \(\[\w+\]\)", "");
            sql = sql.Replace("CONVERT(Int,@@IDENTITY)", "last_insert_rowid()");
            // SQL Server Compact takes TOP as sent, but here it moves to a trailing LIMIT: SELECT
            // TOP (1) [t0].[Id] FROM [T] AS [t0] becomes SELECT [t0].[Id] FROM [T] AS [t0] LIMIT
            // 1.
            var top = Regex.Match(sql, @"^SELECT TOP \((\d+)\) ");
            if (top.Success) sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            return inner.CommandText = sql;
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner) => this.inner = inner;

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override void Close() => inner.Close();
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
    }
}
