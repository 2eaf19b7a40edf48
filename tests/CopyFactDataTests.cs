using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Each test starts the built program as a process of its own, as its users do, against the
// PostgreSQL stand-in that stubs/start-db starts, with examples/data.sql loaded afresh.
public class CopyFactDataTests {
   /// <summary>
   /// This is the data source argument in host/database form, so the port is left to its default.
   /// </summary>
   const string Database = "localhost/planning";
   /// <summary>
   /// This goes four levels up from the test output folder to the folder that holds examples/.
   /// </summary>
   static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
   static readonly string Export = Path.Combine(Root, "examples/export.xml");

   /// <summary>
   /// xUnit builds a new instance for each test, so each test starts from the state in data.sql.
   /// </summary>
   public CopyFactDataTests() {
      Psql("-f", Path.Combine(Root, "examples/data.sql"));
   }

   /// <summary>
   /// Runs a program, pointed at the stand-in database, and returns its exit code and what it printed.
   /// </summary>
   static (int Code, string Output) Start(string program, params string[] args) {
      // Only standard output is captured, so the assertions on output see nothing the programs
      // write to standard error.
      ProcessStartInfo start = new ProcessStartInfo(program, args) { RedirectStandardOutput = true };
      start.Environment["PGHOST"] = "localhost";
      start.Environment["PGUSER"] = start.Environment["PGPASSWORD"] = "planner";
      start.Environment["PGDATABASE"] = "planning";
      start.Environment["PGOPTIONS"] = "-c client_min_messages=warning";
      using Process process = Process.Start(start);
      // Standard output is read to the end before WaitForExit, so a child that fills the pipe
      // cannot block while the test waits for it.
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return (process.ExitCode, output);
   }

   static (int Code, string Output) Copy(params string[] args) =>
      Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "CopyFactData.dll") }.Concat(args).ToArray());

   static string Psql(params string[] args) {
      // -q, -A and -t make psql print bare rows, one per line with columns joined by '|', which is
      // the form the assertions compare. ON_ERROR_STOP gives a nonzero exit on the first failing
      // statement.
      var (code, output) = Start("psql", new[] { "-qAt", "-v", "ON_ERROR_STOP=1" }.Concat(args).ToArray());
      Assert.True(code == 0, "psql failed: " + string.Join(" ", args));
      return output.Trim();
   }

   static string Sql(string sql) => Psql("-c", sql);

   // A shell sees the ReturnCode modulo 256.
   static int Exit(int returnCode) => returnCode & 0xFF;

   [Fact]
   public void FewerThanFourArgumentsPrintUsage() {
      var (code, output) = Copy("planner", Database, Export);
      // Exit(-9002) is 214, and Exit(9000) used below is 40.
      Assert.Equal(Exit(-9002), code);
      Assert.StartsWith("Usage: [user] [data source]", output);
   }

   [Fact]
   public void PasswordIsLookedUpBeforeConnecting() {
      // Binding to port 0 lets the system pick a free port, which is released again so that
      // connecting to it is refused.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      var (code, output) = Copy("planner", "localhost:" + freePort + "/planning", Export, "ST_SALES");
      Assert.Equal(Exit(-9001), code);
      Assert.Equal("Failed to connect to 127.0.0.1:" + freePort + "\nCannot copy data [ST_SALES]\n", output);

      (code, output) = Copy("nobody", Database, Export, "ST_SALES");
      Assert.Equal(Exit(-9001), code);
      // The ConfigurationManager stub raises this message when no password entry matches, so the
      // run fails at the lookup.
      Assert.Contains("under key nobody", output);
      Assert.EndsWith("Cannot copy data [ST_SALES]\n", output);
   }

   [Fact]
   public void StagesThroughDataTable() {
      var (code, output) = Copy("planner", Database, Export, "ST_SALES");
      Assert.Equal(Exit(9000), code);
      Assert.Equal("2 records written [ST_SALES]\n", output);
      // B200's empty third column is a null sales value.
      Assert.Equal("A100|A100|2026-W50|14|1000\nB200|B200|2026-W50||1000", Sql("SELECT * FROM st_sales ORDER BY 1"));

      Sql("DELETE FROM st_sales; INSERT INTO pf_sys_dutransdate VALUES ('SALES', 4711), ('SALES', 17)");
      Copy("planner", Database, Export, "ST_SALES");
      // Both rows expect 4712, one above the larger of the seeded 4711 and 17.
      Assert.Equal("4712\n4712", Sql("SELECT trans_id FROM st_sales"));
   }

   [Fact]
   public void StagesThroughViewIntoInputSource() {
      var (code, output) = Copy("planner", Database, Export, "IN_SALES_PLAN");
      Assert.Equal(Exit(9000), code);
      Assert.Equal("2 records written [IN_SALES_PLAN]\n", output);
      Assert.Equal("A100|2026-W50|14\nB200|2026-W50|", Sql("SELECT * FROM sales_plan ORDER BY 1"));
      // This checks that no fde_view_ view is left once the copy is done.
      Assert.Equal("0", Sql("SELECT count(*) FROM pg_views WHERE viewname LIKE 'fde_view_%'"));
   }

   [Fact]
   public void ReportsAnEmptyExportOnEitherRoute() {
      foreach (string table in new[] { "ST_SALES", "IN_SALES_PLAN" }) {
         // Passing "9" as the fifth argument leads to an empty export, which gives 9001 for both
         // target tables.
         var (code, output) = Copy("planner", Database, Export, table, "9");
         Assert.Equal(Exit(9001), code);
         Assert.Equal("FDE did not return any data [" + table + "]\n", output);
      }
   }

   [Fact]
   public void ReportsNoMatchingMeasures() {
      // This builds a fresh target table whose columns the test expects to match no measure of the
      // export, so nothing gets inserted.
      Sql("DROP TABLE IF EXISTS st_other; CREATE TABLE st_other (region text, amount numeric, trans_id bigint)");
      var (code, output) = Copy("planner", Database, Export, "ST_OTHER");
      Assert.Equal(Exit(9002), code);
      Assert.Equal("No matching measures between FDE returned data and target input source [ST_OTHER]\n", output);
      Assert.Equal("0", Sql("SELECT count(*) FROM st_other"));
   }

   [Fact]
   public void RollsBackOnDatabaseError() {
      // The NOT NULL constraint makes B200's null sales fail. A count of 0 shows that A100's row
      // was rolled back as well.
      Sql("ALTER TABLE st_sales ALTER sales SET NOT NULL");
      var (code, output) = Copy("planner", Database, Export, "ST_SALES");
      Assert.Equal(Exit(-9001), code);
      Assert.Contains("violates not-null constraint", output);
      Assert.Equal("0", Sql("SELECT count(*) FROM st_sales"));
   }

   [Fact]
   public void ExportsTheCurrentWeekPlusTheIncrement() {
      // An increment of 1 moves the week from 2026-W50 to 2026-W51. A non-numeric "next" makes the
      // run fail with -9001.
      var (code, output) = Copy("planner", Database, Export, "ST_SALES", "1");
      Assert.Equal(Exit(9000), code);
      Assert.Equal("2026-W51", Sql("SELECT DISTINCT week FROM st_sales"));

      (code, output) = Copy("planner", Database, Export, "ST_SALES", "next", Path.Combine(Root, "examples/filter.sql"));
      Assert.Equal(Exit(-9001), code);
      Assert.EndsWith("Cannot copy data [ST_SALES]\n", output);
   }

   [Fact]
   public void FilterDeletesStagedRowsAndIsCounted() {
      // filter.sql removes B200's staged row, and both counts are printed.
      var (code, output) = Copy("planner", Database, Export, "ST_SALES", Path.Combine(Root, "examples/filter.sql"));
      Assert.Equal(Exit(9000), code);
      Assert.Equal("1 records written [ST_SALES]\n1 records filtered out [ST_SALES]\n", output);
      Assert.Equal("A100", Sql("SELECT item_key FROM st_sales"));
   }
}
