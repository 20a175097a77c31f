/*
 * Specialises BaseDalc for a SQLite database file: it builds the connection settings and provider
 * factory from the file path and creates the connection up front. Existence checks look in both
 * the main and the temporary schema catalog. Dump walks the catalog and writes each user table's
 * CREATE statement followed by one INSERT statement per row. It generates each INSERT with a SQL
 * query that builds the statement text from the table's columns.
 */
using System.Data;
using System.Reflection;
using System.Text;
using Elnero.Playback.Client.Shared.Logging;
using Mono.Data.Sqlite;

namespace Elnero.Playback.Client.Shared.DataAccess
{
    public class SqliteDalc : BaseDalc
    {
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Connection settings built from the database file path in the constructor.
        /// </summary>
        protected ConnectionStringSettings Settings { get; }

        public SqliteDalc(string databaseFile) : this (databaseFile, false)
        {
        }

        /// <summary>
        /// Sets providerFactory and creates the connection right away, unopened, so base-class
        /// helpers that need conn work before the first OpenConnection.
        /// </summary>
        public SqliteDalc(string databaseFile, bool logAll) : base(logAll)
        {
            Settings = new ConnectionStringSettings("TorroRen", "Data Source=" + databaseFile + ";", "Mono.Data.Sqlite");
            providerFactory = new DbProviderFactory(Settings);
            conn = providerFactory.CreateConnection();
        }

        protected override bool Exists(string type, string name)
        {
            // The non-short-circuiting | queries both sqlite_master and sqlite_temp_master, and
            // returns true if the object is in either.
            return Exists(type, name, "sqlite_master") | Exists(type, name, "sqlite_temp_master");
        }

        private bool Exists(string type, string name, string master)
        {
            // Type and name are bound as parameters, while the catalog table name is formatted
            // into the text because identifiers cannot be parameters. The count arrives as a
            // 64-bit value, and FromDbFormat converts it to int.
            return Query<int>(
                    string.Format("select count(*) from {0} where Type=@type and Name=@name", master),
                    new[]
                    {
                        CreateInParameter("@type", DbType.String, type),
                        CreateInParameter("@name", DbType.String, name)
                    }) > 0;
        }

        public string Dump()
        {
            var result = new StringBuilder();

            // The command is created before OpenConnection, which works because conn already
            // exists from the constructor. The connection is opened before anything executes.
            using (var comm = (SqliteCommand) CreateCommand("PRAGMA writeable_schema = ON", CommandType.Text))
            {
                OpenConnection();

                //enable calling of hidden/undocumented "writeable_schema" 
                comm.ExecuteNonQuery();

                // Keeps only tables with stored SQL and leaves out SQLite's internal tables, whose
                // names start with "sqlite_".
                comm.CommandText = "SELECT name, type, sql FROM sqlite_master WHERE sql NOT NULL AND type=='table' AND substr(name, 1, 7) <> 'sqlite_'";

                using (var adapter = new SqliteDataAdapter(comm))
                {
                    var schemaDataSet = new DataSet();
                    // Fill reads the whole table list before comm is reused, so changing
                    // CommandText inside the loop does not disturb the iteration.
                    adapter.Fill(schemaDataSet);

                    foreach (DataTable schemaTable in schemaDataSet.Tables)
                    {
                        foreach (DataRow rowtable in schemaTable.Rows)
                        {
                            if (rowtable.ItemArray.Length > 0)
                            {
                                result.AppendFormat("{0};", rowtable["sql"]);
                                //Get columns for export
                                comm.CommandText = string.Format("PRAGMA table_info({0})", rowtable["name"]);

                                using (var cols = new SqliteDataAdapter(comm))
                                {
                                    var colDataSet = new DataSet();
                                    cols.Fill(colDataSet);

                                    //Crappy way to detect the last item without running through twice...
                                    var cmdText = new StringBuilder();
                                    // For a table t with columns a and b, this builds: select
                                    // 'insert into ' || '"t"' || ' VALUES(' || quote("a") || ','
                                    // || quote("b") || ')' FROM "t". Each row then yields one line
                                    // such as insert into "t" VALUES(1,'x'); because quote renders
                                    // each value as a SQL literal.
                                    cmdText.AppendFormat(
                                        "select 'insert into ' || '\"{0}\"' || ' VALUES(' || ", rowtable["name"]);
                                    foreach (DataTable colTable in colDataSet.Tables)
                                    {
                                        var cnt = 0;
                                        foreach (DataRow colRow in colTable.Rows)
                                        {
                                            if (colRow.ItemArray.Length > 0)
                                            {
                                                if (cnt > 0)
                                                {
                                                    cmdText.Append(") || ',' || ");
                                                }
                                                cmdText.AppendFormat("quote(\"{0}\"", colRow["name"]);
                                                cnt++;
                                            }
                                        }
                                        cmdText.Append(") ");
                                    }
                                    cmdText.AppendFormat("|| ')' FROM  \"{0}\"", rowtable["name"]);

                                    comm.CommandText = cmdText.ToString();
                                    //There are cases where data could be corrupt, we do not want the command to stop forever here (could be helpful for recovery)
                                    try
                                    {
                                        // If reading one table's rows fails, the error is logged
                                        // and the dump moves on to the next table. Rows already
                                        // appended are kept.
                                        using (var datar = comm.ExecuteReader())
                                        {
                                            while (datar.Read())
                                            {
                                                result.AppendLine(datar[0] + ";");
                                            }
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Logger.Warn(
                                            string.Format(
                                                "Encountered an error dumping a record. The data may be corrupt [{0}]",
                                                cmdText), ex);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result.ToString();
        }

    }
}
