/*
 * Compares the rows of one SQL Server table with another and writes a SQL script of insert, update
 * and delete statements that would make the destination table match the source. Compare drives a
 * fixed sequence: it builds and opens both connections, creates the output file with a header, and
 * reads both tables in parallel together with their primary keys. It then links the tables through
 * key-based data relations and scans slices of rows on several threads to emit statements.
 * Statements go to a synchronized writer and/or the print callback, bracketed by identity_insert
 * lines when the destination has an identity column. Fields set by earlier steps are read by later
 * ones, so the call order inside Compare matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;

namespace UltraDBC
{
    /// <summary>                   
    /// Class for compare tables from different MS SQL servers
    /// </summary>
    public sealed class TableComparer
    {
        /// <summary>
        /// Reflect execution time/progress to user
        /// </summary>
        public delegate void PrintMethodDelegate(string message, bool noNewLine);
        /// <summary>
        /// Called with no arguments to advance a progress counter; CompareCpuSlice calls it at
        /// every row index that is a multiple of 1000, and only when progress printing is on.
        /// </summary>
        public delegate void PrintCounterMethodDelegate();
        /// <summary>
        /// Stays null until Compare assigns it, and every error and output path invokes it without
        /// a null check, so Compare needs a non-null delegate.
        /// </summary>
        private PrintMethodDelegate printMethod = null;
        private PrintCounterMethodDelegate printCounter = null;

        /// <summary>
        /// Both connections are created empty in the constructor, get their connection strings in
        /// CreateConnections, are opened by CheckConnections and are closed in CloseResources.
        /// </summary>
        private SqlConnection        sourceConnection;
        private SqlConnection        destinationConnection;
        /// <summary>
        /// Set by Compare; it supplies the servers, databases, schemas, tables, credentials, row
        /// filter, which statement kinds to generate, and where output goes.
        /// </summary>
        private ParameterInfo        workInfo;
        /// <summary>
        /// Null unless workInfo.outputFile is set; it is wrapped with TextWriter.Synchronized
        /// because several slice threads call WriteLine on it at the same time.
        /// </summary>
        private TextWriter           outputFile;

        /// <summary>
        /// Working datatables (primary source of data)
        /// </summary>
        private DataColumn[]            sourcePrimaryKeys;
        /// <summary>
        /// Filled from the reader's key list, in the column-name order returned by the key query;
        /// used for the delete where clause and for both relations.
        /// </summary>
        private DataColumn[]            destinationPrimaryKeys;
        /// <summary>
        /// Holds both tables because a DataRelation can only link tables that belong to the same
        /// DataSet.
        /// </summary>
        private DataSet                 dataSet; 
        private DataTable               sourceTable;
        private DataTable               destinationTable;
        /// <summary>
        /// Null when the destination table has no identity column; it is set by the destination
        /// reader thread and controls WriteIdentity and the update set list.
        /// </summary>
        private String                  identityColumnName;
        
        /// <summary>
        /// Const value of InvariantCulture
        /// </summary>
        private CultureInfo _invCi = null;
        /// <summary>
        /// Lazily builds a writable copy of the invariant culture with "." as decimal separator, so
        /// number and date literals in the script don't depend on the machine's regional settings.
        /// </summary>
        private CultureInfo InvCulture
        {
            get
            {
                if (_invCi == null)
                {
                    // Cloning is needed because CultureInfo.InvariantCulture itself is read-only
                    // and changing its NumberFormat would throw.
                    _invCi = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                    _invCi.NumberFormat.NumberDecimalSeparator = ".";
                }

                return _invCi;
            }
        }

        /// <summary>
        /// Constructs TableComparer
        /// </summary>
        public TableComparer()
        {
            // Both tables are added to one DataSet so ReadData can later add ParentRelations
            // between them.
            dataSet = new DataSet();
            sourceTable = new DataTable();
            destinationTable = new DataTable();

            sourceConnection = new SqlConnection();
            destinationConnection = new SqlConnection();

            dataSet.Tables.AddRange(new DataTable[] { sourceTable, destinationTable });
        }

        /// <summary>
        /// Compare source and destination tables
        /// </summary>
        /// <param name="wInfo">Workign info</param>
        /// <param name="printMethod">Which methods is being called for messages</param>
        /// <returns>Success of operation</returns>
        public Boolean Compare(ParameterInfo wInfo, PrintMethodDelegate printMethod, PrintCounterMethodDelegate printCounter)
        {
            // The finally runs CloseResources on every exit, including the early false returns and
            // any exception thrown from CompareData, which still propagates after cleanup.
            try
            {
                this.printMethod = printMethod;
                this.printCounter = printCounter;
                this.workInfo = wInfo;

                // CreateConnections only builds connection strings; CheckConnections opens them.
                // Because of short-circuiting, no output file is created when a connection fails.
                CreateConnections();
                if (!CheckConnections() || !CreateOutputFile())
                    return false;

                if (!ReadData())
                    return false;

                // The on and off lines bracket every generated statement: CompareData returns only
                // after the slice work is done, so "off" is written after the last statement.
                WriteIdentity("on");
                CompareData();
                WriteIdentity("off");

                return true;
            }
            finally
            {
                CloseResources();
            }
        }


        /// <summary>
        /// Reads data from both servers (use multithreading)
        /// </summary>
        private Boolean ReadData()
        {
            // Each flag records that its reader has ended, so a finished thread is not joined
            // again.
            Boolean sourceReadDone = false, destinationReadDone = false;

            /// init threads
            Thread sourceReadThread = new Thread(ReadDataFromServer) { Name = "SourceReader" };
            // Both threads run ReadDataFromServer with different ReadDataParams; each fills its
            // own DataTable over its own connection, so the reads do not share a connection.
            Thread destinationReadThread = new Thread(ReadDataFromServer) { Name = "DestinationReader" };

            /// init parameas
            ReadDataParams sourceParams = new ReadDataParams()
            {
                connection = sourceConnection,
                schema = workInfo.sourceData.schema,
                table = workInfo.sourceData.table,
                dTable = sourceTable,
                isSource = true                
            };

            // isSource false makes this reader also look up the destination's identity column.
            ReadDataParams destinationParams = new ReadDataParams()
            {
                connection = destinationConnection,
                schema = workInfo.destinationData.schema,
                table = workInfo.destinationData.table,
                dTable = destinationTable,
                isSource = false
            };

            /// read data from tables
            if (workInfo.printProgress)
                printMethod(Properties.Resources.read_data_msg1, true);
            sourceReadThread.Start(sourceParams);
            destinationReadThread.Start(destinationParams);            
            // Polls with one-second joins so a dot can be printed per second of waiting. For
            // example, if the source takes 2.5 s and the destination 0.5 s, the first pass prints
            // a dot for the source and marks the destination done, the second prints another dot,
            // and the third sees the source finish.
            while (!sourceReadDone || !destinationReadDone)
            {
                if (!sourceReadDone)
                    if (!sourceReadThread.Join(1000))
                    {
                        if (workInfo.printProgress)
                            printMethod(".", true);
                    }
                    else 
                    {
                        sourceReadDone = true;
                    }
                if (!destinationReadDone)
                    if (!destinationReadThread.Join(1000))
                    {
                        if (workInfo.printProgress)
                            printMethod(".", true);
                    }
                    else
                    {
                        destinationReadDone = true;
                    }
            }

            // A false exitStatus from either reader means its catch has already printed the error,
            // so the method returns false without building relations.
            if (sourceParams.exitStatus && destinationParams.exitStatus)
            {
                if (workInfo.printProgress)
                    printMethod(Properties.Resources.read_data_msg2, false);

                /// create relationship between tables
                sourcePrimaryKeys      = sourceParams.primaryKeys;
                destinationPrimaryKeys = destinationParams.primaryKeys;
                // The "DestinationRow" relation takes the destination key columns as parent and
                // the source key columns as child, so sourceRow.GetParentRow returns the
                // destination row with equal key values. Passing false creates no constraints, so
                // unmatched rows are allowed. Both key arrays must pair up in count and type, or
                // Add throws.
                sourceTable.ParentRelations.Add("DestinationRow", destinationPrimaryKeys,
                                                sourcePrimaryKeys, false);
                // Mirror relation used by the delete pass: a destination row with no parent here
                // has no source row with the same key.
                destinationTable.ParentRelations.Add("SourceRow", sourcePrimaryKeys,
                                                     destinationPrimaryKeys, false);
                if (workInfo.printProgress)
                {
                    printMethod(String.Format(Properties.Resources.read_data_sourcetablecount,
                                sourceTable.Rows.Count), 
                                false);
                    printMethod(String.Format(Properties.Resources.read_data_destinationtablecount,
                                destinationTable.Rows.Count), 
                                false);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Create SELECT statement. Context is destination database
        /// </summary>
        /// <returns>Select string (in case of error returns String.Empty)</returns>
        private String CreateSelectQuery(ReadDataParams rpm)
        {
            // Builds a select of all columns from the bracket-quoted schema and table;
            // workInfo.whereClause, when non-null, is appended as given.
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Select * from [{0}].[{1}]", EscapeIdentifier(rpm.schema), EscapeIdentifier(rpm.table));
            if (workInfo.whereClause != null)
                sb.AppendFormat("Where {0}", workInfo.whereClause);

            return sb.ToString();
        }

        /// <summary>
        /// Escapes closing brackets of a bracket-quoted identifier
        /// </summary>
        private static String EscapeIdentifier(String name)
        {
            // Doubling each closing bracket keeps a name such as a]b intact when it is written
            // inside brackets as [a]]b]; null passes through unchanged.
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Reads table data and its primary keys from the server (thread method)
        /// </summary>
        /// <param name="parm">Must be cast to ReadDataParams</param>
        private void ReadDataFromServer(object parm)
        {
            // The object is the ReadDataParams handed to Thread.Start in ReadData; results are
            // written back into it for ReadData to read after Join.
            ReadDataParams rpm = parm as ReadDataParams;

            // The connection is already open from CheckConnections, and SqlDataAdapter.Fill leaves
            // an open connection open.
            SqlDataAdapter adapter = new SqlDataAdapter(CreateSelectQuery(rpm), rpm.connection);
            List<DataColumn> primaryKeys = new List<DataColumn>(10);

            // Joins table constraints with constraint column usage to list the primary key columns
            // of the given schema and table, ordered by column name, so both sides list their key
            // columns in the same order when the names match.
            SqlCommand getPrimaryKeys
                    = new SqlCommand(@"
			SELECT Col.COLUMN_NAME
					from INFORMATION_SCHEMA.TABLE_CONSTRAINTS Tab, 
							 INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE Col 
					WHERE 
						Col.Constraint_Name = Tab.Constraint_Name
						AND Col.Table_Name = Tab.Table_Name
						AND Constraint_Type = 'PRIMARY KEY '
						and Col.TABLE_SCHEMA = @schema
						AND Col.Table_Name = @table
					Order By Col.COLUMN_NAME"
                    , rpm.connection);
            // A null schema or table is sent as DBNull; a comparison with NULL matches no rows, so
            // no key columns are returned.
            getPrimaryKeys.Parameters.Add("@schema", SqlDbType.NVarChar, 256);
            getPrimaryKeys.Parameters.Add("@table", SqlDbType.NVarChar, 256);
            getPrimaryKeys.Parameters["@schema"].Value = (object)rpm.schema ?? DBNull.Value;
            getPrimaryKeys.Parameters["@table"].Value = (object)rpm.table ?? DBNull.Value;

            try
            {
                // The script runs on the destination, so only its identity column counts.
                if (!rpm.isSource)
                    identityColumnName = GetIdentityColumnName(rpm);
                
                // Fill must run before the key query, because key names are resolved through
                // rpm.dTable.Columns, which only exist once Fill has built the table's schema.
                adapter.Fill(rpm.dTable);
                using (SqlDataReader pkReader = getPrimaryKeys.ExecuteReader(CommandBehavior.SingleResult))
                {
                    while (pkReader.Read())
                        primaryKeys.Add(rpm.dTable.Columns[pkReader.GetString(0)]);

                    pkReader.Close();
                }
                // Keys are stored for the relations in ReadData. The constraint added with true as
                // its primary-key flag becomes the table's primary key, so duplicate key values in
                // the loaded rows cause an exception that goes to the catch.
                rpm.primaryKeys = primaryKeys.ToArray(); 
                rpm.dTable.Constraints.Add("PrimaryKey", primaryKeys.ToArray(), true);
                // Set only after the fill, the key read and the constraint have all succeeded.
                rpm.exitStatus = true;
            }
            catch (Exception e)
            {
                // The message is printed from the worker thread and the exception is not rethrown,
                // so the thread ends normally and ReadData learns of the failure only through
                // exitStatus.
                printMethod(String.Format(Properties.Resources.read_data_err1,
                                          e.Message), false);
                
                rpm.exitStatus = false;
            }
        }

        /// <summary>
        /// Gets the name of the identity column
        /// </summary>
        /// <returns>Name of identity column or null</returns>
        private String GetIdentityColumnName(ReadDataParams rpm)
        {
            // Reads the identity flag from sys.all_columns. ExecuteScalar returns the first column
            // of the first row, or null when there is no row, and the cast gives null as well, so
            // tables without an identity column yield null.
            SqlCommand cmd = new SqlCommand(
@"select [name] 
      from sys.all_columns 
	    where is_identity = 1 and 
            OBJECT_SCHEMA_NAME(object_Id) = @schema and
            OBJECT_NAME(object_Id) = @table", rpm.connection);
            
            cmd.Parameters.Add("@schema", SqlDbType.NVarChar, 256);
            cmd.Parameters.Add("@table", SqlDbType.NVarChar, 256);
            cmd.Parameters["@schema"].Value = rpm.schema;
            cmd.Parameters["@table"].Value = rpm.table;

            return cmd.ExecuteScalar() as String;
        }

        /// <summary>
        /// Create SqlConnection instance from args string
        /// </summary>
        private void CreateConnections()
        {
            // The same steps are used for both servers: data source, this machine's name as
            // workstation, an application name and the database. IntegratedSecurity is assigned
            // inside the if condition, so one value both configures the builder and picks the
            // branch; login and password are added only when Windows authentication is off.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource     = workInfo.sourceData.server;
            builder.WorkstationID  = Environment.MachineName;
            builder.ApplicationName= "ZMComparer";
            builder.InitialCatalog = workInfo.sourceData.db;
            // construct source connection string                        
            if (builder.IntegratedSecurity = workInfo.sourceData.windowsAuthentication)
                sourceConnection.ConnectionString = builder.ConnectionString;
            else
            {
                builder.UserID   = workInfo.sourceData.login;
                builder.Password = workInfo.sourceData.password;

                sourceConnection.ConnectionString = builder.ConnectionString;
            }

            // construct destination connection string            
            builder = new SqlConnectionStringBuilder();
            // A new builder is used so nothing set for the source, such as credentials, carries
            // into the destination string.
            builder.DataSource = workInfo.destinationData.server;
            builder.WorkstationID = Environment.MachineName;
            builder.ApplicationName = "UltraDBC";
            builder.InitialCatalog = workInfo.destinationData.db;
            if (builder.IntegratedSecurity = workInfo.destinationData.windowsAuthentication)
                destinationConnection.ConnectionString = builder.ConnectionString;
            else
            {
                builder.UserID = workInfo.destinationData.login;
                builder.Password = workInfo.destinationData.password;

                destinationConnection.ConnectionString = builder.ConnectionString;
            }
        }

        private Boolean CheckConnections()
        {
            // serverName tracks which open is in progress, so the error message names the server
            // that failed. If the destination open fails, the source stays open until
            // CloseResources closes it.
            String serverName = workInfo.sourceData.server;
            try
            {
                sourceConnection.Open();
                serverName = workInfo.destinationData.server;
                destinationConnection.Open();
                return true;
            }
            catch (Exception)
            {
                printMethod(String.Format(Properties.Resources.connection_error1, serverName),
                            false);
                return false;
            }
        }

        /// <summary>
        /// Create output file. If file already exists, it will be overwritten
        /// </summary>
        private Boolean CreateOutputFile()
        {
            // The header holds the current time, the program name and version, and both full table
            // names. The StreamWriter opens with append false, so an existing file is overwritten,
            // and writes UTF-8.
            try
            {
                /// output header info
                String header = String.Format(Properties.Resources.output_file_header, DateTime.Now,
                                                                                        Program.ExecutableName.Name,
                                                                                        Program.ExecutableName.Version,
                                                                                        workInfo.sourceData.FullName,
                                                                                        workInfo.destinationData.FullName);
                if (workInfo.outputFile != null)
                {
                    outputFile = TextWriter.Synchronized(new StreamWriter(workInfo.outputFile, false, Encoding.UTF8));
                    outputFile.WriteLine(header);
                }

                if (workInfo.printToScreen)
                    printMethod(header, false);

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                printMethod(Properties.Resources.create_file_error1, false);
                return false;
            }
            catch (SecurityException)
            {
                printMethod(Properties.Resources.create_file_error1, false);
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                printMethod(Properties.Resources.create_file_error2, false);
                return false;
            }
            catch (PathTooLongException)
            {
                printMethod(Properties.Resources.create_file_error4, false);
                return false;
            }
            catch (IOException)
            {
                printMethod(Properties.Resources.create_file_error3, false);
                return false;
            }
        } 

        /// <summary>
        /// Writes statement for control identity 
        /// </summary>
        /// <param name="state"></param>
        private void WriteIdentity(String state)
        {
            // Writes nothing when the destination has no identity column; state is the literal
            // "on" or "off" placed at the end of the statement.
            if (identityColumnName != null)
            {
                String identityString =
                    String.Format("set identity_insert [{0}].[{1}] {2}",
                                  workInfo.destinationData.schema,
                                  workInfo.destinationData.table,
                                  state);
                if (workInfo.outputFile != null)
                    outputFile.WriteLine(identityString);

                if (workInfo.printToScreen)
                    printMethod(identityString, false);
            }
        }

        /// <summary>
        /// Compares source adn destination tables using multiple threads
        /// </summary>
        private void CompareData()
        {           
            // Each table is split into about one slice per processor, with at least 1000 rows.
            // Example: with 4 processors, 10,000 source rows give 10000/4+1 = 2501, and 2,000
            // destination rows give 501, which is raised to 1000.
            int numberOfThreads = Environment.ProcessorCount;
            int srcStep = sourceTable.Rows.Count / numberOfThreads + 1;
            int dstStep = destinationTable.Rows.Count / numberOfThreads + 1;

            if (workInfo.printProgress)
                printMethod(Properties.Resources.compare_threads_started, true);

            if (srcStep < 1000) srcStep = 1000;
            if (dstStep < 1000) dstStep = 1000;
            /// if one thread is enough
            if (srcStep >= sourceTable.Rows.Count && dstStep >= destinationTable.Rows.Count)
            {
                CompareCpuSlice(new CpuSliceParams()
                {
                    sourceOffset = 0,
                    sourceLength = sourceTable.Rows.Count,
                    destinationOffset = 0,
                    destinationLength = destinationTable.Rows.Count
                });
            }
            else
            {
                /// or use multiple threads 
                List<Thread> cpuThreads = new List<Thread>();
                int srcOffset = 0, dstOffset = 0, srcLength, dstLength;
                int cnt = 0;
                // Each pass starts one thread; lengths are clamped to the rows left, and once a
                // table is exhausted its length is zero or negative, so its loop in the slice does
                // nothing. With 10,000/2,000 rows and steps 2501/1000 the threads get source 0,
                // 2501, 5002 and 7503 (the last 2497 rows long) and destination 0 and 1000, and
                // then four threads have started.
                while (srcOffset < sourceTable.Rows.Count || dstOffset < destinationTable.Rows.Count)
                {
                    // Background threads do not keep the process alive; all of them are joined
                    // below anyway.
                    Thread cpuThread = new Thread(CompareCpuSlice) { Name = String.Format("Parser_Cpu{0}", cnt++), IsBackground = true };
                    srcLength = sourceTable.Rows.Count - srcOffset < srcStep ? sourceTable.Rows.Count - srcOffset : srcStep;
                    dstLength = destinationTable.Rows.Count - dstOffset < dstStep ? destinationTable.Rows.Count - dstOffset : dstStep;

                    cpuThreads.Add(cpuThread);
                    cpuThread.Start(new CpuSliceParams()
                    {
                        sourceOffset = srcOffset,
                        sourceLength = srcLength,
                        destinationOffset = dstOffset,
                        destinationLength = dstLength
                    });

                    srcOffset += srcStep;
                    dstOffset += dstLength;
                }

                // Joining every thread ensures all statements are written before CompareData
                // returns and the identity "off" line is emitted.
                foreach (Thread thread in cpuThreads)
                    thread.Join();
            }

            if (workInfo.printProgress)
                printMethod(Properties.Resources.compare_threads_finished, false);
        }

        /// <summary>
        /// Half-open ranges [offset, offset + length) into sourceTable.Rows and
        /// destinationTable.Rows for one thread.
        /// </summary>
        private class CpuSliceParams
        {
            public Int32 sourceOffset;
            public Int32 sourceLength;
            public Int32 destinationOffset;
            public Int32 destinationLength;
        }

        /// <summary>
        /// ReadData fills the connection, names, table and isSource before starting the thread; the
        /// reader fills exitStatus and primaryKeys, which are read only after Join.
        /// </summary>
        private class ReadDataParams
        {
            public SqlConnection connection;
            public String schema;
            public String table;
            public DataTable dTable;
            public Boolean isSource;
            public Boolean exitStatus;
            public DataColumn[] primaryKeys;
        }

        /// <summary>
        /// Creates insert/update/delete statements for the part of the array
        /// </summary>
        /// <param name="data">Must be cast to CpuSliceParams</param>
        private void CompareCpuSlice(object data)
        {
            // Two passes: source rows without a destination match become inserts and matched ones
            // are checked for updates; destination rows without a source match become deletes.
            // Threads only read the shared tables while doing this.
            CpuSliceParams sliceParams = data as CpuSliceParams;

            if (workInfo.generateInsert || workInfo.generateUpdate)
                for (Int32 srcIndex = sliceParams.sourceOffset; 
                     srcIndex < sliceParams.sourceOffset + sliceParams.sourceLength; ++srcIndex)
                {
                    DataRow sourceRow = sourceTable.Rows[srcIndex], destinationRow;
                    // ParentRelations[0] is the "DestinationRow" relation added in ReadData; a
                    // null parent means no destination row has the same key values.
                    if ((destinationRow = sourceRow.GetParentRow(sourceTable.ParentRelations[0])) == null)
                    {
                        if (workInfo.generateInsert)                    
                            CreateInsertStatement(sourceRow);
                    }
                    else
                    {
                        if (workInfo.generateUpdate)
                            CheckModified(sourceRow, destinationRow);                            
                    }
                    // The check uses the absolute row index, so the counter ticks once per 1000
                    // rows across all threads together.
                    if (workInfo.printProgress && (srcIndex % 1000) == 0)
                        printCounter();
                }

            if (workInfo.generateDelete)
                for (Int32 dstIndex = sliceParams.destinationOffset;
                     dstIndex < sliceParams.destinationOffset + sliceParams.destinationLength; ++dstIndex)
                {
                    DataRow destinationRow = destinationTable.Rows[dstIndex];
                    if (destinationRow.GetParentRow(destinationTable.ParentRelations[0]) == null)
                        CreateDeleteStatement(destinationRow);
                    if (workInfo.printProgress && (dstIndex % 1000) == 0)
                        printCounter();
                }
        }

        /// <summary>
        /// Compares each supported column by Equals on the boxed values, so a value must match in
        /// both value and type, and DBNull equals DBNull. The destination value is looked up by
        /// column name, so every supported source column must exist in the destination table. It
        /// stops at the first difference, and unsupported types never cause an update.
        /// </summary>
        private void CheckModified(DataRow source, DataRow destination)
        {
            Boolean unchanged = true;
            foreach (DataColumn col in sourceTable.Columns)        
                if (IsSupportedType(col.DataType) && !(source[col].Equals(destination[col.ColumnName])))
                {
                    unchanged = false;
                    break;
                }

            if (!unchanged)            
                CreateUpdateStatement(source);
        }

        /// <summary>
        /// Creates update statemetn
        /// </summary>
        /// <param name="sourceRow"></param>
        private void CreateUpdateStatement(DataRow sourceRow)
        {
            // The set list holds every supported column except the identity column, including key
            // columns; the where clause uses the source key columns and source values, for
            // example: Update <SchemaTable> Set [Name] = N'O''Brien', [Qty] = 5 where [Id] = 7.
            StringBuilder set = new StringBuilder(), where = new StringBuilder();
            foreach (DataColumn col in sourceTable.Columns)
            {
                // The server refuses to update an identity column, so it is left out of the set.
                if (IsSupportedType(col.DataType) && col.ColumnName != identityColumnName)
                {
                    set.AppendFormat("{0}[{1}] = {2}", (set.Length > 0) ? ", " : "",
                                                       col.ColumnName,
                                                       CreateValue(col.DataType, sourceRow[col.ColumnName]));
                }
            }

            // Key columns are not filtered by IsSupportedType, so a key of an unhandled type makes
            // CreateValue throw.
            foreach (var pk in sourcePrimaryKeys)
                where.AppendFormat("{0}[{1}] = {2}", (where.Length > 0) ? " and " : "",
                                                     pk.ColumnName,
                                                     CreateValue(pk.DataType, sourceRow[pk]));

            String updateString = String.Format(@"Update {0} Set {1} where {2}",
                                        workInfo.destinationData.SchemaTable,
                                        set.ToString(),
                                        where.ToString());
            if (workInfo.outputFile != null)
                outputFile.WriteLine(updateString);

            if (workInfo.printToScreen)
                printMethod(updateString, false);
        }

        private void CreateDeleteStatement(DataRow dstRow)
        {
            // Uses the destination's own key columns and values, since a row to delete has no
            // matching source row.
            StringBuilder where = new StringBuilder();
            foreach (var pk in destinationPrimaryKeys)
                where.AppendFormat("{0}[{1}] = {2}", (where.Length > 0) ? " and " : "",
                                                   pk.ColumnName,
                                                   CreateValue(pk.DataType, dstRow[pk]));

            String deleteString = String.Format(@"Delete From {0} where {1}",
                                                  workInfo.destinationData.SchemaTable,
                                                  where.ToString());
            if (workInfo.outputFile != null)
                outputFile.WriteLine(deleteString);

            if (workInfo.printToScreen)
                printMethod(deleteString, false);
        }

        /// <summary>
        /// Creates insert statement
        /// </summary>
        /// <param name="sourceRow"></param>
        private void CreateInsertStatement(DataRow sourceRow)
        {
            // Every supported column is listed, including the identity column; the preceding
            // identity_insert on line lets the server accept the explicit identity value.
            StringBuilder columns = new StringBuilder(), values = new StringBuilder();
            foreach (DataColumn col in sourceTable.Columns)
            {
                if (IsSupportedType(col.DataType))
                {
                    columns.AppendFormat("{0}[{1}]", (columns.Length > 0) ? ", " : "", col.ColumnName);
                    values.AppendFormat("{0}{1}", (values.Length > 0) ? ", " : "",
                                                  CreateValue(col.DataType, sourceRow[col.ColumnName]));
                }
            }

            string insertString = String.Format(@"Insert Into {0} ({1}) Values ({2})",
                                                 workInfo.destinationData.SchemaTable, columns.ToString(), values.ToString());
            if (workInfo.outputFile != null)
                outputFile.WriteLine(insertString);

            if (workInfo.printToScreen)
                printMethod(insertString, false);
        }

        /// <summary>
        /// Turns one value into a SQL literal: DBNull becomes null for any type, Boolean becomes 1
        /// or 0, and strings become N'...' with quotes doubled, so O'Brien becomes N'O''Brien'.
        /// Integers and decimal use the invariant culture, float and double use the round-trip "R"
        /// format, dates are quoted with millisecond precision, and a Guid is quoted in hyphenated
        /// form. It handles the same fifteen types IsSupportedType accepts and throws
        /// NotSupportedException for any other.
        /// </summary>
        private String CreateValue(Type type, object value)
        {
            if (value is DBNull)
                return @"null";

            if (type == typeof(Boolean))
                return ((Boolean)value ? "1" : "0");
            else if (type == typeof(String))
                return String.Format("N'{0}'", ((String)value).Replace("'", "''"));    
            else if (type == typeof(int)
                     || type == typeof(long) || type == typeof(byte) || type == typeof(short)
                     || type == typeof(uint) || type == typeof(ulong)
                     || type == typeof(Char) || type == typeof(ushort))
                return Convert.ToString(value, InvCulture);        
            else if (type == typeof(DateTime))
                return String.Format(InvCulture, "'{0:yyyy-MM-dd HH:mm:ss.fff}'", value);
            else if (type == typeof(Decimal))
                return ((Decimal)value).ToString(InvCulture);
            else if (type == typeof(float))
                return ((float)value).ToString("R", InvCulture);
            else if (type == typeof(double))
                return ((double)value).ToString("R", InvCulture);
            else if (type == typeof(Guid))
                return String.Format("'{0:D}'", value);
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Close connections and file
        /// </summary>
        private void CloseResources()
        {
            // Each step checks first, so cleanup works after a partial setup; closing the writer
            // flushes what remains.
            if (outputFile != null)
                outputFile.Close();

            if (sourceConnection.State == ConnectionState.Open)
                sourceConnection.Close();

            if (destinationConnection.State == ConnectionState.Open)
                destinationConnection.Close();
        }

        /// <summary>
        /// A list of fifteen accepted column types; columns of any other type, such as byte arrays,
        /// are left out of inserts, updates and the change check.
        /// </summary>
        private Boolean IsSupportedType(Type type)
        {
            if (type == typeof(byte) || type == typeof(ushort)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(Char) 
                || type == typeof(short) || type == typeof(int) || type == typeof(long)
                || type == typeof(String) || type == typeof(DateTime) || type == typeof(decimal)
                || type == typeof(float) || type == typeof(double) || type == typeof(Boolean) || type == typeof(Guid))
                return true;
            else
                return false;
        }
    }
}
