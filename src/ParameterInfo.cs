using System;

namespace UltraDBC
{
    /// <summary>
    /// Parameters of one comparison, as given on the command line
    /// </summary>
    public sealed class ParameterInfo
    {
        public TableInfo sourceData;
        public TableInfo destinationData;
        /// <summary>
        /// Condition that selects the compared rows on both sides (null: all rows)
        /// </summary>
        public String whereClause;
        /// <summary>
        /// Script file (null: no file)
        /// </summary>
        public String outputFile;
        public Boolean printToScreen;
        public Boolean printProgress;
        public Boolean generateInsert;
        public Boolean generateUpdate;
        public Boolean generateDelete;
    }

    /// <summary>
    /// One side of the comparison: where the table is and how to log in
    /// </summary>
    public sealed class TableInfo
    {
        public String server;
        public String db;
        public String schema;
        public String table;
        public String login;
        public String password;
        public Boolean windowsAuthentication;

        public String SchemaTable
        {
            get { return String.Format("[{0}].[{1}]", schema, table); }
        }

        public String FullName
        {
            get { return String.Format("[{0}].[{1}].[{2}].[{3}]", server, db, schema, table); }
        }
    }
}
