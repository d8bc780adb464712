/*
 * Runs Program.Main end to end against the SqlServerStub server and checks its exit code, console
 * output and script files. A static constructor builds two SQLite databases, Source and
 * Destination, that share the same tables but hold different rows, then starts one stub server on
 * a free port that every test uses. Each test redirects Console to its own StringWriter in the
 * instance constructor and then calls Run or RunToFile. RunToFile skips the three header lines of
 * the script, so the assertions compare only the generated statements.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace UltraDBC.Tests
{
    /// <summary>
    /// Runs the program as a user would, against the SQL Server stand-in, reading what it prints and writes
    /// </summary>
    public sealed class ProgramTests
    {
        /// <summary>
        /// Shared schema and rows. Customers declares Id as INTEGER PRIMARY KEY AUTOINCREMENT, so
        /// the stub reports it as an identity column. Pair has a two-column key, NoKey has no
        /// primary key at all, and Numbers is filled separately for each side.
        /// </summary>
        private const String Tables = @"
            CREATE TABLE Customers (Id INTEGER PRIMARY KEY AUTOINCREMENT, Tiny tinyint, Small smallint, Big bigint,
                Active bit, Ratio real, Price decimal(10,2), Born datetime, Code uniqueidentifier, Name nvarchar(50));
            INSERT INTO Customers VALUES (1, 1, 2, 3, 1, 0.5, 10, '2024-01-02 03:04:05.123', '0f8fad5b-d9cb-469f-a165-70867728950e', 'Ann');
            CREATE TABLE Pair (A int, B int, V nvarchar(5), W float, PRIMARY KEY (A, B));
            INSERT INTO Pair VALUES (1, 1, 'x', 0.5);
            CREATE TABLE NoKey (A int);
            CREATE TABLE Numbers (Id int PRIMARY KEY, V int);";

        private static readonly String Root = Directory.CreateTempSubdirectory("UltraDBC").FullName;
        /// <summary>
        /// Static, so the stub starts once for the whole class; "host,port" is the SqlClient form
        /// for a server on a given port.
        /// </summary>
        private static readonly String Server = "localhost," + SqlServerStub.Server.Start(Root, 0);
        /// <summary>
        /// A new instance per test gives each test an empty capture of everything the program
        /// prints.
        /// </summary>
        private readonly StringWriter console = new StringWriter();

        static ProgramTests()
        {
            // Customers differ by key. Source has 1, 2, 3 and 4, Destination has 1, 2 and 5, and
            // row 2 differs only in Name. That gives inserts for 3 and 4, an update for 2 and a
            // delete for 5. Numbers in Source keeps the ids with i % 3 of 0 or 1 (3000 rows, V =
            // i).
            CreateDatabase("Source", Tables + @"
                INSERT INTO Customers VALUES (2, 5, -6, 7000000000, 0, 1.5, 12.5, '2024-02-03 04:05:06.000', '7c9e6679-7425-40de-944b-e07fc1f90ae7', 'Bob'),
                    (3, 255, -32768, -9000000000, 1, -2.25, -99.99, '1999-12-31 23:59:59.997', 'd9428888-122b-11e1-b85c-61cd3cbb3210', 'O''Brien'),
                    (4, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
                INSERT INTO Pair VALUES (2, 2, 'y', 0.1);
                INSERT INTO Numbers WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 4500) SELECT i, i FROM n WHERE i % 3 <> 2;");
            // Destination keeps the Numbers ids with i % 3 of 0 or 2 (3000 rows, V = -i), so the
            // 1500 shared ids all differ in V. Pair differs by its second key column: (2,2) here
            // in Source against (2,1) there.
            CreateDatabase("Destination", Tables + @"
                INSERT INTO Customers VALUES (2, 5, -6, 7000000000, 0, 1.5, 12.5, '2024-02-03 04:05:06.000', '7c9e6679-7425-40de-944b-e07fc1f90ae7', 'Robert'),
                    (5, 9, 9, 9, 0, 9, 9.99, '2020-01-01 00:00:00.000', 'a9428888-122b-11e1-b85c-61cd3cbb3210', 'Gone');
                INSERT INTO Pair VALUES (2, 1, 'y', 0.1);
                INSERT INTO Numbers WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 4500) SELECT i, -i FROM n WHERE i % 3 <> 1;");
        }

        public ProgramTests()
        {
            // Console.SetOut is process-wide, so this capture only works while the tests of this
            // class run one after another.
            Console.SetOut(console);
        }

        /// <summary>
        /// Makes the dbo schema of a database of the stand-in
        /// </summary>
        private static void CreateDatabase(String database, String sql)
        {
            Directory.CreateDirectory(Path.Combine(Root, database));
            using SqliteConnection db = new SqliteConnection("Pooling=False;Data Source=" + Path.Combine(Root, database, "dbo.db"));
            db.Open();
            new SqliteCommand(sql, db).ExecuteNonQuery();
        }

        /// <summary>
        /// Compares a table of Source with the same table of Destination
        /// </summary>
        private static Int32 Run(String table, params String[] options)
        {
            // Both sides name the same server and table, and each is given a login, so neither
            // side uses Windows authentication.
            return Program.Main(new[] { "-src", Server, "Source", "dbo", table, "-dst", Server, "Destination", "dbo", table,
                                        "-srclogin", "sa", "pw", "-dstlogin", "sa", "pw" }.Concat(options).ToArray());
        }

        /// <summary>
        /// Compares a table into a script file
        /// </summary>
        /// <returns>The lines of the script</returns>
        private static String[] RunToFile(String table, params String[] options)
        {
            // A new GUID per call keeps the script files of different tests apart inside the
            // shared temp root.
            String file = Path.Combine(Root, Guid.NewGuid() + ".sql");
            Assert.Equal(0, Run(table, options.Append("-out").Append(file).ToArray()));
            return File.ReadAllLines(file);
        }

        [Fact]
        public void IncompleteOrUnknownArgumentsPrintUsage()
        {
            // "-src" needs four values but gets three, so slicing past the end of args throws
            // ArgumentOutOfRangeException, which ParseArguments turns into null.
            Assert.Equal(1, Program.Main(new[] { "-src", "server", "db", "dbo" }));
            // An unrecognised option reaches the default case of the switch and makes the whole
            // parse null.
            Assert.Equal(1, Run("Customers", "-what"));
            // Each of the two failed parses prints the usage text once.
            Assert.Equal(Properties.Resources.usage + Environment.NewLine + Properties.Resources.usage + Environment.NewLine,
                         console.ToString());
        }

        [Fact]
        public void InsertFormatsEachValueByItsTypeInsideIdentityInsert()
        {
            // Under fi-FI, the culture's formats would give "23.59.59" and U+2212 as the minus sign
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Switches the culture so the test fails if numbers or dates in the script are
            // formatted with the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            try
            {
                // Only rows 3 and 4 are missing from Destination. The apostrophe in O'Brien is
                // doubled, and row 4 shows that every column type can be written as null.
                Assert.Equal(new[]
                {
                    "set identity_insert [dbo].[Customers] on",
                    "Insert Into [dbo].[Customers] ([Id], [Tiny], [Small], [Big], [Active], [Ratio], [Price], [Born], [Code], [Name]) " +
                    "Values (3, 255, -32768, -9000000000, 1, -2.25, -99.99, '1999-12-31 23:59:59.997', 'd9428888-122b-11e1-b85c-61cd3cbb3210', N'O''Brien')",
                    "Insert Into [dbo].[Customers] ([Id], [Tiny], [Small], [Big], [Active], [Ratio], [Price], [Born], [Code], [Name]) " +
                    "Values (4, null, null, null, null, null, null, null, null, null)",
                    "set identity_insert [dbo].[Customers] off"
                }, RunToFile("Customers", "-insert").Skip(3));
            }
            finally
            {
                // Restores the culture so tests that run later are not affected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UpdateOnlyChangedRows()
        {
            // Row 1 is the same on both sides and produces nothing. Row 2 is rewritten with every
            // non-key column, Price appears as 12.50 because of its declared scale, and the key is
            // used only in the where part.
            Assert.Equal(new[]
            {
                "set identity_insert [dbo].[Customers] on",
                "Update [dbo].[Customers] Set [Tiny] = 5, [Small] = -6, [Big] = 7000000000, [Active] = 0, [Ratio] = 1.5, [Price] = 12.50, " +
                "[Born] = '2024-02-03 04:05:06.000', [Code] = '7c9e6679-7425-40de-944b-e07fc1f90ae7', [Name] = N'Bob' where [Id] = 2",
                "set identity_insert [dbo].[Customers] off"
            }, RunToFile("Customers", "-update").Skip(3));
        }

        [Fact]
        public void DeleteRowsMissingInSource()
        {
            // Id 5 exists only in Destination.
            Assert.Equal(new[]
            {
                "set identity_insert [dbo].[Customers] on",
                "Delete From [dbo].[Customers] where [Id] = 5",
                "set identity_insert [dbo].[Customers] off"
            }, RunToFile("Customers", "-delete").Skip(3));
        }

        [Fact]
        public void OutFileHasHeaderAndScreenPrintsStatements()
        {
            String[] script = RunToFile("Customers", "-delete", "-screen");

            String header = String.Join(Environment.NewLine, script.Take(3));
            // The header is exactly three lines, the last of them starting with a comment marker.
            Assert.StartsWith("--", script[2]);
            Assert.Contains(Program.ExecutableName.Name, header);
            Assert.Contains(Program.ExecutableName.Version.ToString(), header);
            Assert.Contains("[" + Server + "].[Source].[dbo].[Customers]", header);
            Assert.Contains("[" + Server + "].[Destination].[dbo].[Customers]", header);
            Assert.Contains("Delete From [dbo].[Customers] where [Id] = 5", script);
            // With both -out and -screen, each statement goes to the file and to the console.
            Assert.Contains("Delete From [dbo].[Customers] where [Id] = 5" + Environment.NewLine, console.ToString());
        }

        [Fact]
        public void WhereSelectsRowsOnBothSides()
        {
            // Without -out the statements go to the screen; without -insert, -update, -delete all three are made.
            Assert.Equal(0, Run("Customers", "-where", "Id < 3"));

            String output = console.ToString();
            Assert.Contains("Update [dbo].[Customers] Set", output);
            Assert.DoesNotContain("Insert Into", output);
            Assert.DoesNotContain("Delete From", output);
        }

        [Fact]
        public void ProgressPrintsReadingCountsAndComparing()
        {
            RunToFile("Customers", "-progress");

            String output = console.ToString();
            Assert.Contains(Properties.Resources.read_data_msg1, output);
            // Source has four Customers rows and Destination has three.
            Assert.Contains(String.Format(Properties.Resources.read_data_sourcetablecount, 4), output);
            Assert.Contains(String.Format(Properties.Resources.read_data_destinationtablecount, 3), output);
            Assert.Contains(Properties.Resources.compare_threads_started, output);
            Assert.Contains(Properties.Resources.compare_threads_finished, output);
        }

        [Fact]
        public void FailuresPrintTheirMessageAndExit1()
        {
            // Takes a free port and closes it again, so connecting to it is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            String unreachable = "127.0.0.1," + ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Equal(1, Program.Main(new[] { "-src", unreachable, "Source", "dbo", "Pair", "-dst", Server, "Destination", "dbo", "Pair",
                                                 "-srclogin", "sa", "pw", "-dstlogin", "sa", "pw" }));
            Assert.Contains(String.Format(Properties.Resources.connection_error1, unreachable), console.ToString());

            // The folder "missing" does not exist, so the script file cannot be created.
            Assert.Equal(1, Run("Pair", "-out", Path.Combine(Root, "missing", "script.sql")));
            Assert.Contains(Properties.Resources.create_file_error2, console.ToString());

            // The stub passes on SQLite's own error text, which is why "no such table" appears in
            // the program's message.
            Assert.Equal(1, Run("Missing"));
            Assert.Contains(String.Format(Properties.Resources.read_data_err1, ""), console.ToString());
            Assert.Contains("no such table", console.ToString());

            // Clears the capture so the next assertion can only match output from the NoKey run.
            console.GetStringBuilder().Clear();
            // NoKey has no primary key, so reading it is also reported as a read error.
            Assert.Equal(1, Run("NoKey"));
            Assert.Contains(String.Format(Properties.Resources.read_data_err1, ""), console.ToString());
        }

        [Fact]
        public void ManyRowsSplitAcrossThreadsGiveEachStatementOnce()
        {
            // 3000 rows a side: Id % 3 = 1 only in the source, 2 only in the destination, 0 changed
            String[] statements = RunToFile("Numbers").Skip(3).ToArray();

            // Each statement appears only once even though the rows are split across threads.
            Assert.Equal(statements.Length, statements.Distinct().Count());
            Assert.Equal(1500, statements.Count(s => s.StartsWith("Insert Into [dbo].[Numbers]")));
            Assert.Equal(1500, statements.Count(s => s.StartsWith("Update [dbo].[Numbers]")));
            Assert.Equal(1500, statements.Count(s => s.StartsWith("Delete From [dbo].[Numbers]")));
            // 1500 inserts, 1500 updates and 1500 deletes account for all 4500 statements.
            Assert.Equal(4500, statements.Length);
        }

        [Fact]
        public void CompositeKeyMatchesOnAllItsColumns()
        {
            // Keys (1,1) match on both sides, while (2,2) and (2,1) differ only in B, so they
            // become one insert and one delete instead of an update.
            Assert.Equal(new[]
            {
                "Insert Into [dbo].[Pair] ([A], [B], [V], [W]) Values (2, 2, N'y', 0.1)",
                "Delete From [dbo].[Pair] where [A] = 2 and [B] = 1"
            }, RunToFile("Pair").Skip(3));
        }
    }
}
