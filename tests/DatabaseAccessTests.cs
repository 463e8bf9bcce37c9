using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace IFormDataSaver.Tests
{
    public class DatabaseAccessTests
    {
        [Fact]
        public void ReadsAndWritesTheDatabaseOfTheEnvironment()
        {
            // Both databases get visit 7001 but a different match, 8001 in PROD and 9001 in DEV,
            // so the value read shows which database answered.
            foreach (string database in new[] { "PROD", "DEV" })
            {
                Clinical.Query(database, "DELETE FROM webservicedata WHERE MySQL_RNVisitID = 7001");
                Clinical.Query(database, "DELETE FROM IFormImporterFieldData WHERE MySQLRNVisitID = 7001");
                Clinical.Query(database, "INSERT INTO webservicedata VALUES (7001, @p0)", database == "PROD" ? 8001 : 9001);
            }
            DatabaseAccess db = new DatabaseAccess();

            // Each run is setting, expected match, database written: prod reads 8001 and writes
            // PROD, dev reads 9001 and writes DEV, mixed reads 8001 from PROD but writes DEV.
            foreach (string[] run in new[] { new[] { "prod", "8001", "PROD" }, new[] { "dev", "9001", "DEV" }, new[] { "mixed", "8001", "DEV" } })
            {
                Clinical.Setting("DatabaseEnvironment", run[0]);
                Assert.Equal(run[1], db.Clinical_QueryDB_SingleValue("Select MatchedToRNVisitID from webservicedata WITH (NOLOCK) where MySQL_RNVisitID = 7001"));
                Assert.Equal(run[1], db.Clinical_QueryDB("SELECT MatchedToRNVisitID FROM webservicedata WHERE MySQL_RNVisitID = 7001").Rows[0][0].ToString());
                // An empty string means the insert succeeded; the table name carries the setting
                // so the later queries show which database each write reached.
                Assert.Equal("", db.InsertIntoIFormImporterFieldData("7001", run[1], "form_" + run[0], "", "", "flag", "True"));
            }
            Clinical.Setting("DatabaseEnvironment", "dev");

            // PROD holds only the prod run's row, so mixed did not write there.
            Assert.Equal(new[] { "form_prod" }, Clinical.Query("PROD", "SELECT MySQLTableName FROM IFormImporterFieldData WHERE MySQLRNVisitID = 7001").AsEnumerable().Select(r => (string)r[0]));
            DataTable dev = Clinical.Query("DEV", "SELECT MySQLTableName, FieldValue, MySQLMedicationID FROM IFormImporterFieldData WHERE MySQLRNVisitID = 7001 ORDER BY 1");
            Assert.Equal(new[] { "form_dev", "form_mixed" }, dev.AsEnumerable().Select(r => (string)r[0]));
            // The value True is stored as 1, and an empty medication id as NULL.
            Assert.Equal("1", dev.Rows[0][1]);
            Assert.Equal(DBNull.Value, dev.Rows[0][2]);
        }

        [Fact]
        public void StoresFalseAsZeroAndAMedicationIdAsANumber()
        {
            // Cleans and reads only DEV, relying on DatabaseEnvironment being dev as the other
            // tests leave it.
            Clinical.Query("DEV", "DELETE FROM IFormImporterFieldData WHERE MySQLRNVisitID = 7002");

            Assert.Equal("", new DatabaseAccess().InsertIntoIFormImporterFieldData("7002", "8002", "medication_profile", "Aspirin", "401", "active", "False"));

            DataRow row = Clinical.Query("DEV", "SELECT FieldValue, MySQLMedicationID, MySQLMedicationName FROM IFormImporterFieldData WHERE MySQLRNVisitID = 7002").Rows[0];
            Assert.Equal("0", row[0]);
            // Convert.ToInt64 accepts whichever integer type the column returns; what matters is
            // that 401 went in as a number.
            Assert.Equal(401L, Convert.ToInt64(row[1]));
            Assert.Equal("Aspirin", row[2]);
        }

        [Fact]
        public void GivesNothingForNoRowAndTheErrorForAFailingQuery()
        {
            DatabaseAccess db = new DatabaseAccess();

            // No matching row gives an empty string, not null or an exception.
            Assert.Equal("", db.Clinical_QueryDB_SingleValue("Select MatchedToRNVisitID from webservicedata WITH (NOLOCK) where MySQL_RNVisitID = -1"));
            Assert.Throws<SqlException>(() => db.Clinical_QueryDB_SingleValue("SELECT x FROM no_such_table"));
            Assert.Throws<SqlException>(() => db.Clinical_QueryDB("SELECT x FROM no_such_table"));
            // The SqlException reaches the caller with the server's message, which names the
            // missing table.
            SqlException error = Assert.Throws<SqlException>(() => db.Clinical_IFormImporterFieldData_SingleValue("DELETE FROM no_such_table"));
            Assert.Contains("no_such_table", error.Errors[0].Message);
        }

        [Fact]
        public void ListsTheFormsDefinitionsWithTheirNumberPrefixStripped()
        {
            Clinical.Query("DEV", "DELETE FROM Forms_definitions WHERE MySQL_ZCPage_Name LIKE '%test_form'");
            Clinical.Query("DEV", "INSERT INTO Forms_definitions VALUES (@p0, 1), (@p0, 4), (@p1, 2)", "12_prefixed_test_form", "plain_test_form");

            // The CASE looks at the first character of the name: for 12_prefixed_test_form it is
            // 1, numeric, so only the text after the first underscore remains, prefixed_test_form;
            // plain_test_form starts with a letter and stays whole. Max keeps the highest version
            // per name.
            DataTable forms = new DatabaseAccess().Clinical_QueryDB("SELECT CASE WHEN ISNUMERIC(SUBSTRING(fd.MySQL_ZCPage_Name,0,2))=1 "
                + " THEN SUBSTRING(fd.MySQL_ZCPage_Name,CHARINDEX('_', fd.MySQL_ZCPage_Name)+1, LEN(fd.MySQL_ZCPage_Name))  "
                + " ELSE fd.MySQL_ZCPage_Name   END AS TableName,  Max(MySQL_ZCPage_Version)  FROM Forms_definitions fd  "
                + "GROUP BY MySQL_ZCPage_Name  ORDER BY TableName ");

            // Single also proves the two prefixed rows were grouped into one, carrying version 4.
            Assert.Equal(4, forms.AsEnumerable().Single(r => r.Field<string>(0) == "prefixed_test_form")[1]);
            Assert.Contains("plain_test_form", forms.AsEnumerable().Select(r => r.Field<string>(0)));
        }

        [Fact]
        public void LogsAnErrorWithItsQuotesAndTheDefaultUser()
        {
            Clinical.Setting("DatabaseEnvironment", "mixed");
            // Run under mixed, the row must land in DEV alone; the quotes in source and message
            // must be stored unchanged, and the empty user becomes IFormDataSaver.
            new ErrorLog().LogError("test O'Source", "it's 'quoted'", "");
            Clinical.Setting("DatabaseEnvironment", "dev");

            // Last picks the newest of any rows earlier runs left with this source.
            DataRow row = Clinical.Query("DEV", "SELECT Error, Username, [Timestamp] FROM ErrorLog WHERE Source = @p0", "test O'Source").AsEnumerable().Last();
            Assert.Equal("it's 'quoted'", row[0]);
            Assert.Equal("IFormDataSaver", row[1]);
            Assert.NotEqual(DBNull.Value, row[2]);
            Assert.Empty(Clinical.Query("PROD", "SELECT * FROM ErrorLog WHERE Source = @p0", "test O'Source").Rows);
        }

        [Fact]
        public void QueriesTheFormsDatabase()
        {
            // The table is made and filled through MySql.Data with parameters, the query through iForm_QueryDB.
            using (MySql.Data.MySqlClient.MySqlConnection forms = new MySql.Data.MySqlClient.MySqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["iFormConnectionString"].ConnectionString))
            {
                forms.Open();
                // Creating the table only if absent and then emptying it lets the test rerun on
                // the same database.
                new MySql.Data.MySqlClient.MySqlCommand("CREATE TABLE IF NOT EXISTS test_visits (id INT, nurse VARCHAR(40)); DELETE FROM test_visits;", forms).ExecuteNonQuery();
                MySql.Data.MySqlClient.MySqlCommand insert = new MySql.Data.MySqlClient.MySqlCommand("INSERT INTO test_visits VALUES (@id, @nurse)", forms);
                insert.Parameters.AddWithValue("@id", 1001);
                insert.Parameters.AddWithValue("@nurse", "O'Neil");
                insert.ExecuteNonQuery();
            }
            DatabaseAccess db = new DatabaseAccess();

            DataTable visits = db.iForm_QueryDB("SELECT id, nurse FROM test_visits");

            // The id comes back as a boxed int, and the quote in O'Neil survives the round trip.
            Assert.Equal(1001, visits.Rows[0]["id"]);
            Assert.Equal("O'Neil", visits.Rows[0]["nurse"]);
            Assert.Throws<MySql.Data.MySqlClient.MySqlException>(() => db.iForm_QueryDB("SELECT * FROM no_such_table"));
        }
    }
}
