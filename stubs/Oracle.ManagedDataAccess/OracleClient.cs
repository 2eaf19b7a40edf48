// Stand-in for the Oracle client and database: the members of Oracle.ManagedDataAccess.Client that
// CopyFactData calls, handing the SQL on to the local PostgreSQL through Npgsql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client {
   public enum OracleDbType { Varchar2, Int64, RefCursor }

   public class OracleConnection {
      internal readonly NpgsqlConnection npgsqlConnection;

      /// <summary>
      /// Reads "Data Source=host[:port]/database;User ID=...;Password=...".
      /// </summary>
      public OracleConnection(string connectionString) {
         DbConnectionStringBuilder oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
         string[] source = oracle["Data Source"].ToString().Split('/');
         string[] host = source[0].Split(':');
         // The port defaults to 5432 for PostgreSQL, where an Oracle EZConnect data source without
         // a port means 1521.
         npgsqlConnection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder {
            Host = host[0],
            Port = host.Length > 1 ? int.Parse(host[1]) : 5432,
            Database = source[1],
            Username = oracle["User ID"].ToString(),
            Password = oracle["Password"].ToString()
         }.ConnectionString);
      }

      public void Open() => npgsqlConnection.Open();
      public void Close() => npgsqlConnection.Close();
      public OracleCommand CreateCommand() => new OracleCommand(this);
      public OracleTransaction BeginTransaction(IsolationLevel level) => new OracleTransaction(npgsqlConnection.BeginTransaction(level));
   }

   public class OracleTransaction {
      readonly NpgsqlTransaction npgsqlTransaction;
      internal OracleTransaction(NpgsqlTransaction npgsqlTransaction) { this.npgsqlTransaction = npgsqlTransaction; }
      public void Commit() => npgsqlTransaction.Commit();
      public void Rollback() => npgsqlTransaction.Rollback();
   }

   public class OracleParameter {
      internal string Name;
      internal OracleDbType Type;
      public object Value { get; set; }
      public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
   }

   public class OracleParameterCollection {
      internal readonly List<OracleParameter> list = new List<OracleParameter>();

      /// <summary>
      /// The size argument is dropped, while the Oracle client's Add stores it as the parameter's
      /// Size.
      /// </summary>
      public OracleParameter Add(string name, OracleDbType type, int size = 0) {
         OracleParameter parameter = new OracleParameter { Name = name, Type = type };
         list.Add(parameter);
         return parameter;
      }

      public void Clear() => list.Clear();
      public int Count => list.Count;
      public OracleParameter this[int index] => list[index];
   }

   public class OracleCommand {
      readonly OracleConnection connection;
      internal OracleCommand(OracleConnection connection) { this.connection = connection; }

      public string CommandText { get; set; }
      public CommandType CommandType { get; set; } = CommandType.Text;
      public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();
      public OracleTransaction Transaction { get; set; }

      public OracleDataReader ExecuteReader() => new OracleDataReader(Run());

      public object ExecuteScalar() {
         DataTable rows = Run();
         return rows.Rows.Count == 0 ? null : rows.Rows[0][0];
      }

      public int ExecuteNonQuery() {
         if (CommandType == CommandType.StoredProcedure) {
            Run();
            return -1;
         }
         using (NpgsqlCommand command = Prepare()) {
            return command.ExecuteNonQuery();
         }
      }

      /// <summary>
      /// Text goes as written, its :name binds taken by Npgsql; a procedure is the function of that
      /// name called with the input parameters in order. Varchar2 goes untyped, so that the server
      /// converts it to the column's type.
      /// </summary>
      NpgsqlCommand Prepare() {
         List<OracleParameter> inputs = Parameters.list.Where(p => p.Direction == ParameterDirection.Input).ToList();
         string text = CommandType == CommandType.StoredProcedure
            ? "SELECT * FROM " + CommandText + "(" + string.Join(",", inputs.Select(p => ":" + p.Name)) + ")"
            : CommandText;
         NpgsqlCommand command = new NpgsqlCommand(text, connection.npgsqlConnection);
         foreach (OracleParameter p in inputs) {
            // Parameters bind by name through Npgsql, whereas the Oracle client binds by position
            // unless the command's BindByName is set.
            command.Parameters.Add(new NpgsqlParameter(p.Name, p.Type == OracleDbType.Int64 ? NpgsqlDbType.Bigint : NpgsqlDbType.Unknown) { Value = p.Value });
         }
         return command;
      }

      /// <summary>
      /// Runs the command and reads its rows in full. A procedure sets its Output parameters in order
      /// from the row that it returns, and gives the rows of its RefCursor, fetched within the same
      /// transaction.
      /// </summary>
      DataTable Run() {
         NpgsqlTransaction cursorTransaction = null;
         if (CommandType == CommandType.StoredProcedure && Transaction == null && Parameters.list.Any(p => p.Type == OracleDbType.RefCursor)) {
            cursorTransaction = connection.npgsqlConnection.BeginTransaction();
         }
         try {
            DataTable rows = Load(Prepare());
            if (CommandType == CommandType.StoredProcedure) {
               List<OracleParameter> outputs = Parameters.list.Where(p => p.Direction == ParameterDirection.Output).ToList();
               for (int i = 0; i < outputs.Count; i++) {
                  // Varchar2 comes back as a provider type, as the Oracle client gives it, null included.
                  outputs[i].Value = outputs[i].Type == OracleDbType.Varchar2 ? new SqlString(rows.Rows[0][i] as string) : rows.Rows[0][i];
               }
               foreach (OracleParameter cursor in outputs.Where(p => p.Type == OracleDbType.RefCursor)) {
                  rows = Load(new NpgsqlCommand("FETCH ALL FROM \"" + cursor.Value + "\"", connection.npgsqlConnection));
               }
            }
            cursorTransaction?.Commit();
            return rows;
         }
         finally {
            cursorTransaction?.Dispose();
         }
      }

      static DataTable Load(NpgsqlCommand command) {
         using (command)
         using (NpgsqlDataReader reader = command.ExecuteReader()) {
            DataTable rows = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++) {
               rows.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
            }
            object[] values = new object[reader.FieldCount];
            while (reader.Read()) {
               reader.GetValues(values);
               rows.Rows.Add(values);
            }
            return rows;
         }
      }
   }

   /// <summary>
   /// Rows read in full when the command ran, so that the connection is free for the next command
   /// while this reader is open, as the Oracle client allows.
   /// </summary>
   public class OracleDataReader : DbDataReader {
      readonly DataTableReader rows;
      internal OracleDataReader(DataTable table) { rows = table.CreateDataReader(); }

      public override DataTable GetSchemaTable() => rows.GetSchemaTable();
      public override bool Read() => rows.Read();
      public override bool NextResult() => rows.NextResult();
      public override void Close() => rows.Close();
      public override int Depth => rows.Depth;
      public override int FieldCount => rows.FieldCount;
      public override bool HasRows => rows.HasRows;
      public override bool IsClosed => rows.IsClosed;
      public override int RecordsAffected => rows.RecordsAffected;
      public override object this[int ordinal] => rows[ordinal];
      public override object this[string name] => rows[name];
      public override string GetName(int ordinal) => rows.GetName(ordinal);
      public override int GetOrdinal(string name) => rows.GetOrdinal(name);
      public override string GetDataTypeName(int ordinal) => rows.GetDataTypeName(ordinal);
      public override Type GetFieldType(int ordinal) => rows.GetFieldType(ordinal);
      public override object GetValue(int ordinal) => rows.GetValue(ordinal);
      public override int GetValues(object[] values) => rows.GetValues(values);
      public override bool IsDBNull(int ordinal) => rows.IsDBNull(ordinal);
      public override bool GetBoolean(int ordinal) => rows.GetBoolean(ordinal);
      public override byte GetByte(int ordinal) => rows.GetByte(ordinal);
      public override long GetBytes(int ordinal, long offset, byte[] buffer, int index, int length) => rows.GetBytes(ordinal, offset, buffer, index, length);
      public override char GetChar(int ordinal) => rows.GetChar(ordinal);
      public override long GetChars(int ordinal, long offset, char[] buffer, int index, int length) => rows.GetChars(ordinal, offset, buffer, index, length);
      public override DateTime GetDateTime(int ordinal) => rows.GetDateTime(ordinal);
      public override decimal GetDecimal(int ordinal) => rows.GetDecimal(ordinal);
      public override double GetDouble(int ordinal) => rows.GetDouble(ordinal);
      public override float GetFloat(int ordinal) => rows.GetFloat(ordinal);
      public override Guid GetGuid(int ordinal) => rows.GetGuid(ordinal);
      public override short GetInt16(int ordinal) => rows.GetInt16(ordinal);
      public override int GetInt32(int ordinal) => rows.GetInt32(ordinal);
      public override long GetInt64(int ordinal) => rows.GetInt64(ordinal);
      public override string GetString(int ordinal) => rows.GetString(ordinal);
      public override IEnumerator GetEnumerator() => rows.GetEnumerator();
   }
}
