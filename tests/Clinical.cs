using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IFormDataSaver.Tests
{
    /// <summary>
    /// What the tests share: the repository's folders, the settings the program reads, and the
    /// SQLite files behind the clinical SQL Server stand-in (started by start.sh).
    /// </summary>
    static class Clinical
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static string FindRoot(string folder)
        {
            return File.Exists(Path.Combine(folder, "IFormDataSaver.csproj")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        /// <summary>
        /// Sets an app setting for the rest of the run (Mono builds AppSettings anew from the loaded
        /// configuration at each read).
        /// </summary>
        public static void Setting(string key, string value)
        {
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            config.AppSettings.Settings[key].Value = value;
        }

        /// <summary>
        /// Runs SQL with parameters @p0, @p1, ... straight on the SQLite file of a clinical database
        /// ("PROD" or "DEV"), after a login through the stand-in, which makes the file on first use.
        /// </summary>
        public static DataTable Query(string database, string sql, params object[] values)
        {
            using (SqlConnection login = new SqlConnection(ConfigurationManager.ConnectionStrings["ClinicalConnectionString" + database].ConnectionString))
            {
                login.Open();
            }
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(Root, "stubs", "sqlserver-data", "Clinical" + database + ".sqlite") + ";Default Timeout=30"))
            {
                db.Open();
                SqliteCommand command = new SqliteCommand(sql, db);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                DataTable table = new DataTable();
                table.Load(command.ExecuteReader());
                return table;
            }
        }
    }
}
