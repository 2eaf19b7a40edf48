/*
 * Runs a data export described by an XML spec against an Oracle database and stages the result
 * into the table named on the command line. Main builds an instance from the arguments, calls
 * DoCopy, prints a summary and returns a ReturnCode value as the process exit code. DoCopy reads
 * the password from an XML configuration file beside the executable and fills placeholders in the
 * spec. It then stages either row by row from a DataTable inside a transaction, or through an
 * export view, depending on whether the table has a writeback-enabled input source. An optional
 * SQL file then runs as a filter, and static fields carry the table name and counts back to Main's
 * report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Oracle.ManagedDataAccess.Client;
using ElredorEPLibrary;

namespace QuavoVel {
   class CopyFactData {
      /// <summary>
      /// Values become the process exit code: negative values are failures, 9000 is success and the
      /// other positive values are runs that finished with nothing to stage.
      /// </summary>
      enum ReturnCode {
         ARGUMENT_MISSING = -9002,
         CANNOT_COPY = -9001,
         SUCCESSFUL_COPY = 9000,
         NO_MATCHING_EXPORT_RECORDS = 9001,
         NO_MATCHING_MEASURES = 9002
      }

      /// <summary>
      /// Static so Main can still print it in every outcome; if the constructor throws before the
      /// name is read, the report shows "[]".
      /// </summary>
      static string tableName = string.Empty;
      static bool FilterUsed = false;
      /// <summary>
      /// Set by StageFromDataTable (one per inserted row) or StageFromView (the view's row count),
      /// and read by Main for the written-records line.
      /// </summary>
      static long StagedRecordCount = 0;
      /// <summary>
      /// Rows affected by the filter statement, subtracted from StagedRecordCount in the success
      /// report.
      /// </summary>
      static int FilterRecordCount = 0;

      readonly string configurationPath = string.Empty;
      readonly string dataSource = string.Empty;
      readonly string fdeSpecPath = string.Empty;
      readonly string filterPath = string.Empty;
      string inputSourceName = string.Empty;
      readonly string login = string.Empty;
      /// <summary>
      /// Stays 0 when only four arguments are given, so "[period increment]" in the spec becomes
      /// "0".
      /// </summary>
      readonly int periodIncrement = 0;
      OracleTransaction transaction = null;

      /// <summary>
      /// Main guarantees at least four arguments; with more than six, neither optional branch runs
      /// and only the first four are used.
      /// </summary>
      private CopyFactData(string[] args) {
         // Process the arguments.
         login = args[0].Trim();
         dataSource = args[1].Trim();
         fdeSpecPath = args[2].Trim();
         // Upper-cased because it is compared with user_tab_columns, where Oracle keeps unquoted
         // names in upper case.
         tableName = args[3].Trim().ToUpper();
         // With five arguments the fifth is either a period increment or a filter path: "2" sets
         // the increment, while a path fails conversion and is kept as filterPath.
         if (args.Length == 5) {
            try {
               periodIncrement = Convert.ToInt32(args[4]);
            } catch {
               filterPath = args[4].Trim();
            }
         }

         // With six arguments the fifth must be numeric; a conversion failure here escapes the
         // constructor and Main reports CANNOT_COPY.
         if (args.Length == 6) {
            periodIncrement = Convert.ToInt32(args[4]);
            filterPath = args[5].Trim();
         }

         // Get the EP configuration path.
         string strApp = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
         // The configuration file is looked up in the directory of the running executable, not the
         // working directory.
         configurationPath = Path.Combine(strApp, "EPBatchFacility.xml");
      }

      static int Main(string[] args) {
         // Any exception from construction or DoCopy leaves the run at CANNOT_COPY.
         int ec = (int)ReturnCode.CANNOT_COPY;

         if (args.Length < 4) {
            ec = (int)ReturnCode.ARGUMENT_MISSING;    // -9002;
         }
         else {
            try {
               CopyFactData copyFactData = new CopyFactData(args);
               ec = (int)copyFactData.DoCopy();
            }
            catch (Exception ex) {
                System.Console.WriteLine(ex.Message);
               ec = (int)ReturnCode.CANNOT_COPY;   // -9001;
            }
         }
         string sourceTable = "[" + tableName + "]";
         switch (ec) {
            case (int)ReturnCode.ARGUMENT_MISSING:       // -9002:
               System.Console.WriteLine("Usage: [user] [data source] [fde xml path] [input source] [period increment] [filter sql path]");
               break;

            case (int)ReturnCode.CANNOT_COPY:            // -9001:
               System.Console.WriteLine("Cannot copy data " + sourceTable);
               break;

            case (int)ReturnCode.NO_MATCHING_EXPORT_RECORDS:            // 9001:
               System.Console.WriteLine("FDE did not return any data " + sourceTable);
               break;

                case (int)ReturnCode.NO_MATCHING_MEASURES:            // 9002:
                    System.Console.WriteLine("No matching measures between FDE returned data and target input source " + sourceTable);
                    break;

            default:
               // Reached only for SUCCESSFUL_COPY; for example 120 staged rows and a filter
               // affecting 20 prints "100 records written".
               System.Console.WriteLine((StagedRecordCount - FilterRecordCount).ToString() + " records written " + sourceTable );
                    if (FilterUsed)
                        System.Console.WriteLine(FilterRecordCount.ToString() + " records filtered out " + sourceTable);
            break;
        }

        return ec;
        }

        ReturnCode DoCopy() {
            ReturnCode returnCode = ReturnCode.CANNOT_COPY;

         // Get the EP password.
         ConfigurationManager configurationManager = ConfigurationManager.Instance;
         configurationManager.Initialize(configurationPath);
         // The login is used as both the user and the key when fetching the password.
         string password = configurationManager.PasswordForKey(login, login);

         // Create the Oracle connection.
         string connectionString = string.Format("Data Source={0};User ID={1};Password={2}", dataSource, login, password);
         OracleConnection dbConnection = new OracleConnection(connectionString);

         XmlReader xmlReader = null;
         XmlWriter xmlWriter = null;
         OracleDataReader dataReader = null;
         try {
            // Open the Oracle connection.
            dbConnection.Open();

            // Clean up the XML.  The string needs to be on one line.
            XmlDocument xmlDocument = new XmlDocument();
            // Loading into an XmlDocument and saving it back re-serializes the spec with
            // three-space indentation and CRLF line breaks before any placeholder is replaced.
            xmlReader = XmlReader.Create(fdeSpecPath);
            xmlDocument.Load(xmlReader);
            StringBuilder stringBuilder = new StringBuilder();
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.IndentChars = "   ";
            xmlWriterSettings.NewLineChars = "\r\n";
            xmlWriterSettings.NewLineHandling = NewLineHandling.Replace;
            xmlWriter = XmlWriter.Create(stringBuilder, xmlWriterSettings);
            xmlDocument.Save(xmlWriter);
            string xmlText = stringBuilder.ToString();

            // Create the Oracle command.
            OracleCommand commandObject = dbConnection.CreateCommand();

            // Check for the current week member, and replace the [current week member] string in the XML if it exists.
            if (xmlText.Contains("[current week member]")) {
               // If the query returns no row this stays empty, so the placeholder is replaced with
               // an empty string; with several rows the last one read wins.
               string currentWeekMemberKey = string.Empty;
               commandObject.CommandText =
                     "SELECT b.memb_name "
                  + "FROM   pf_md_dimlevel a, "
                  + "       pf_dm_time_week b "
                  + "WHERE  a.dim_name = 'CALENDAR' "
                  + "       AND a.level_name = 'WEEK' "
                  + "       AND a.cur_time_memb_key = b.memb_key"
               ;
               dataReader = commandObject.ExecuteReader();
               while (dataReader.Read()) {
                  currentWeekMemberKey = dataReader["memb_name"].ToString();
               }

               xmlText = xmlText.Replace("[current week member]", currentWeekMemberKey);
            }

            // Replace is a no-op when the placeholder is absent, so this runs unconditionally.
            xmlText = xmlText.Replace("[period increment]", periodIncrement.ToString());

            // Check if the input source has already been created.
            commandObject.CommandText =
                 "SELECT dsrc_name FROM pf_md_au_ftfdsrc WHERE writeback_enabled_f = 'Y' AND dsrc_table_name = :tableName";
            // The lookup drops the first three characters of the table name, so "XX_SALES" is
            // looked up as "SALES"; a name shorter than three characters throws and the run ends
            // as CANNOT_COPY.
            commandObject.Parameters.Add("tableName", OracleDbType.Varchar2).Value = tableName.Substring(3);
            object inputSourceObj = commandObject.ExecuteScalar();
            // ExecuteScalar returns null when no row matches; a DBNull result turns into an empty
            // string here, which also selects the DataTable path.
            if (inputSourceObj != null) {
               inputSourceName = inputSourceObj.ToString();
            }

            // Stage through a data table, or through a view when the input source already exists.
            if (inputSourceName == string.Empty) {
               DataTable dataTable = ExportToDataTable(dbConnection, xmlText);
               // An empty export is reported before any transaction is opened.
               if (dataTable.Rows.Count == 0)
                  returnCode = ReturnCode.NO_MATCHING_EXPORT_RECORDS;
               else
                  returnCode = StageFromDataTable(dbConnection, dataTable);
            }
            else
               returnCode = StageFromView(dbConnection, xmlText);

            // Filter data if a filter path was supplied.
            if (returnCode == ReturnCode.SUCCESSFUL_COPY && filterPath != string.Empty) {
               // The whole file is executed as one command, and only after staging has succeeded.
               string sql = System.IO.File.ReadAllText(filterPath);
               ApplyFilter(dbConnection, sql);
            }
         }
         catch (Exception ex) {
            // The transaction is only created in StageFromDataTable and cleared once committed, so
            // the view path and a failing filter have nothing to roll back.
            if (transaction != null) {
               transaction.Rollback();
            }
            System.Console.WriteLine(ex.Message);
            returnCode = ReturnCode.CANNOT_COPY;
         }
         finally { 
            // Cleanup.
            if (xmlWriter != null)
               xmlWriter.Close();
            if (xmlReader != null)
               xmlReader.Close();
            if (dataReader != null)
               dataReader.Close();
            // Every exit path reaches this, including a return of NO_MATCHING_MEASURES with its
            // transaction still open.
            dbConnection.Close(); 
         }

         return returnCode;
      }

      void ApplyFilter(OracleConnection dbConnection, string sql) {
         OracleCommand commandObject = dbConnection.CreateCommand();
         commandObject.CommandText = sql;
         // Set before executing, so it stays true even if the statement then throws; Main then
         // prints the CANNOT_COPY message instead.
         FilterUsed = true;
         FilterRecordCount = commandObject.ExecuteNonQuery();
      }

      #region Stage from Data Table

      /// <summary>
      /// Calls the export procedure with the spec and loads its ref cursor into a DataTable whose
      /// columns take the cursor's column names; an export with no rows returns an empty table for
      /// the caller to check.
      /// </summary>
      DataTable ExportToDataTable(OracleConnection dbConnection, string xmlText) {
         DataTable dataTable = new DataTable("FDE_EXPORT");
         OracleDataReader resultsCursor = null;

         OracleCommand commandObject = dbConnection.CreateCommand();
         commandObject.CommandText = "PKBFDataExport.ExportUsingXML";
         commandObject.CommandType = CommandType.StoredProcedure;
         // The input size is declared as twice the text length.
         commandObject.Parameters.Add("XMLDefns", OracleDbType.Varchar2, xmlText.Length * 2).Value = xmlText;
         // SQL_STMT is bound as an output of up to 1024 characters but is never read afterwards.
         commandObject.Parameters.Add("SQL_STMT", OracleDbType.Varchar2, 1024).Direction = ParameterDirection.Output;
         commandObject.Parameters.Add("RESULTS_CURSOR", OracleDbType.RefCursor).Direction = ParameterDirection.Output;

         resultsCursor = commandObject.ExecuteReader();
         DataSet dataSet = new DataSet();
         dataSet.Tables.Add(dataTable);
         // The table must belong to the DataSet before Load can fill it by reference.
         dataSet.Load(resultsCursor, LoadOption.PreserveChanges, dataSet.Tables[0]);
         resultsCursor.Close();

         return dataTable;
      }

      /// <summary>
      /// Inserts each export row into tableName using one transaction id for the whole run,
      /// matching export columns to table columns by name; commits and returns SUCCESSFUL_COPY when
      /// at least one column matched.
      /// </summary>
      ReturnCode StageFromDataTable(OracleConnection dbConnection, DataTable dataTable) {
         ReturnCode resultReturnCode = ReturnCode.CANNOT_COPY;

         // Get all the column names for the table.
         OracleCommand commandObject = dbConnection.CreateCommand();
         commandObject.CommandText =
              "SELECT column_name FROM user_tab_columns WHERE table_name = :tableName";
         commandObject.Parameters.Add("tableName", OracleDbType.Varchar2).Value = tableName;
         OracleDataReader dataReader = commandObject.ExecuteReader();
         List<string> tableColumnNames = new List<string>();

         // Holds the real column names for the INSERT column list; tableColumnNames is filled in
         // the same loop, so positions in the two lists always line up.
         StringBuilder columnNames = new StringBuilder();
         while (dataReader.Read()) {
            string columnName = dataReader["column_name"].ToString();
            // Strips the suffix to match export column names, for example "ITEM_KEY" becomes
            // "ITEM" and "STORE_NAME" becomes "STORE"; Replace removes every occurrence of the
            // suffix, not only the trailing one.
            if (columnName.EndsWith("_KEY")) {
               tableColumnNames.Add(columnName.Replace("_KEY", string.Empty));
            }
            else if (columnName.EndsWith("_NAME")) {
               tableColumnNames.Add(columnName.Replace("_NAME", string.Empty));
            }
            else {
               tableColumnNames.Add(columnName);
            }

            if (columnNames.Length != 0) {
               columnNames.Append(",");
            }
            columnNames.Append(columnName);
         }
         dataReader.Close();

         // Get the next insert id.
         long incrTransID = 1000;
         commandObject = dbConnection.CreateCommand();
         commandObject.CommandText =
               "SELECT MAX(high_trans_id) FROM pf_sys_dutransdate WHERE dsrc_name = :dsrcName";
         // The name after the first underscore is used, so "XX_SALES_WK" becomes "SALES_WK"; with
         // no underscore IndexOf returns -1 and the whole name is used.
         commandObject.Parameters.Add("dsrcName", OracleDbType.Varchar2).Value = tableName.Substring(tableName.IndexOf("_") + 1);

         object incrTransIDObj = commandObject.ExecuteScalar();
         // MAX over no rows yields DBNull, which keeps the starting id of 1000; otherwise an
         // existing maximum of 4711 gives 4712.
         if (incrTransIDObj != null && incrTransIDObj != DBNull.Value) {
             incrTransID = Convert.ToInt64(incrTransIDObj) + 1;
         }

         bool hasMatchingColumn = false;

         // Use a transaction to insert the data as quickly as possible.
         transaction = dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
         // The command is reused for every insert, so binding the transaction once covers all
         // rows.
         commandObject.Transaction = transaction;

         // Write the data to the staging table.
         foreach (DataRow row in dataTable.Rows) {
            // Create the value list.
            StringBuilder valueList = new StringBuilder();
            bool hasValue = false;
            // Clearing per row also drops the dsrcName parameter from the earlier query, and
            // restarts parameter numbering at v0.
            commandObject.Parameters.Clear();
            foreach (string name in tableColumnNames) {
               if (valueList.Length != 0) {
                  valueList.Append(",");
               }
               // Every inserted row gets the same literal transaction id rather than a bound
               // parameter.
               if (name == "TRANS_ID") {
                  valueList.Append(incrTransID);
               }
               else if (dataTable.Columns.Contains(name)) {
                  hasMatchingColumn = true;
                  if (row.IsNull(name)) {
                     valueList.Append("NULL");
                  }
                  else {
                     hasValue = true;
                     string value = row[name].ToString();
                     // Names follow the parameter count, so a row's bound values become :v0, :v1
                     // and so on in column order.
                     string parameterName = "v" + commandObject.Parameters.Count;
                     valueList.Append(":" + parameterName);
                     long numValue = 0;
                     // Whole numbers are bound as Int64, anything else as text: "42" binds as a
                     // number, while "4.5" or "ABC" bind as strings.
                     if (long.TryParse(value, out numValue)) {
                        commandObject.Parameters.Add(parameterName, OracleDbType.Int64).Value = numValue;
                     }
                     else {
                        commandObject.Parameters.Add(parameterName, OracleDbType.Varchar2).Value = value;
                     }
                  }
               }
               else 
                   {
                  // Table columns with no matching export column are written as NULL.
                  valueList.Append("NULL");
               }
            }

            // hasMatchingColumn is never reset, so this can only trigger on the first row, before
            // anything is inserted. The transaction is then left uncommitted.
            if (!hasMatchingColumn) {
               resultReturnCode = ReturnCode.NO_MATCHING_MEASURES;
               break;
            }

            // Insert the data.
            if (hasValue) {
                   // A row becomes, for example, INSERT INTO XX_SALES (TRANS_ID,ITEM_KEY,QTY)
                   // VALUES (1001,:v0,:v1).
                   commandObject.CommandText = string.Format(
                    "INSERT INTO " + tableName + " ({0}) VALUES ({1})"
                  , columnNames
                  , valueList.ToString()
               );
                  commandObject.ExecuteNonQuery();
               // Rows whose matched values are all null are skipped and not counted.
               ++StagedRecordCount;
            }
         }


         if (hasMatchingColumn) {
            transaction.Commit();
            transaction = null;
            resultReturnCode = ReturnCode.SUCCESSFUL_COPY;
         }

         return resultReturnCode;
      }

      #endregion

      #region Stage from View

      /// <summary>
      /// Has the database build a view from the spec, registers it under the existing input source
      /// name, counts its rows into StagedRecordCount and drops it again; a null view name leaves
      /// the result at CANNOT_COPY.
      /// </summary>
      ReturnCode StageFromView(OracleConnection dbConnection, string xmlText) {
         ReturnCode resultReturnCode = ReturnCode.CANNOT_COPY;

         OracleCommand commandObject = dbConnection.CreateCommand();
         commandObject.CommandText = "PKBFDataExport.CreateExportView";
         commandObject.CommandType = CommandType.StoredProcedure;
         // The ViewName output is read back by position as Parameters[1], so the order of these
         // two Add calls matters.
         commandObject.Parameters.Add("XMLDefns", OracleDbType.Varchar2, xmlText.Length * 2).Value = xmlText;
         commandObject.Parameters.Add("ViewName", OracleDbType.Varchar2, 1024).Direction = ParameterDirection.Output;
         commandObject.ExecuteNonQuery();

         // Check if the view was created. A null view name comes back as a provider null object.
         if (commandObject.Parameters[1].Value != null && !(commandObject.Parameters[1].Value is INullable viewNameValue && viewNameValue.IsNull)) {
            // Get the input source name.
            string viewName = commandObject.Parameters[1].Value.ToString();

            // Write this view to the Planning Foundation input source table.
            commandObject.CommandText = "PKBFoundationLibrary.WriteToPlanningInputSource";
            commandObject.CommandType = CommandType.StoredProcedure;
            commandObject.Parameters.Clear();
            // Both sizes are taken from the view name's length, including the one for the input
            // source name.
            commandObject.Parameters.Add("InputSourceName", OracleDbType.Varchar2, viewName.Length * 2).Value = inputSourceName;
            commandObject.Parameters.Add("SourceTableName", OracleDbType.Varchar2, viewName.Length * 2).Value = viewName;
            commandObject.ExecuteNonQuery();

            // Check if the view returns any records.  It appears some measures will throw an exception.
            commandObject.CommandText = "SELECT Count(*) FROM " + viewName;
            // Switching back to Text is needed because the command was last used for a stored
            // procedure call.
            commandObject.CommandType = CommandType.Text;
            commandObject.Parameters.Clear();
            // The count has to run before DropExportView below, since it queries the view itself.
            object stagedRecordCountObj = commandObject.ExecuteScalar();
            if (stagedRecordCountObj != null) {
               StagedRecordCount = Convert.ToInt64(stagedRecordCountObj);
            }

            // Cleanup the view.
            commandObject.CommandText = "PKBFDataExport.DropExportView";
            commandObject.CommandType = CommandType.StoredProcedure;
            commandObject.Parameters.Clear();
            commandObject.Parameters.Add("ViewName", OracleDbType.Varchar2, viewName.Length * 2).Value = viewName;
            commandObject.ExecuteNonQuery();

            // An empty view counts as finished with nothing to stage, not as a failure.
            if (StagedRecordCount == 0)
               resultReturnCode = ReturnCode.NO_MATCHING_EXPORT_RECORDS;
            else
               resultReturnCode = ReturnCode.SUCCESSFUL_COPY;
         }

         return resultReturnCode;
      }

      #endregion
   }
}
