/*
 * xUnit makes a new instance for each test, so the constructor runs before every test: it resets
 * the settings, seeds matches and a prefixed form definition in both databases, and writes a JSON
 * record for visit 7101 into the dev server's folder and one for 7102 into the prod server's.
 * Dispose removes both records and the temporary folder and puts DatabaseEnvironment back to dev.
 * Rows and Value read the saved field rows back for the assertions.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace IFormDataSaver.Tests
{
    /// <summary>
    /// The three commands of Program, through iFormBuilderV60, against the running stand-ins. Each
    /// test writes its own record into the forms API stand-in's data folder and its rows into the
    /// clinical databases.
    /// </summary>
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// Ends in a slash because the tests join it to file names by plain concatenation.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// Which server's folder holds a record decides which environment can fetch it.
        /// </summary>
        readonly string[] records = { Path.Combine(Clinical.Root, "stubs", "forms-api", "dev", "7101.json"), Path.Combine(Clinical.Root, "stubs", "forms-api", "prod", "7102.json") };

        public ImportTests()
        {
            Directory.CreateDirectory(folder);
            // These settings last for the rest of the run; images and logs go to the temporary
            // folder.
            Clinical.Setting("DatabaseEnvironment", "dev");
            Clinical.Setting("WriteToLogFile", "no");
            Clinical.Setting("SignatureImagePath", folder);
            Clinical.Setting("LogFilePath", folder);
            foreach (string database in new[] { "PROD", "DEV" })
            {
                Clinical.Query(database, "DELETE FROM webservicedata WHERE MySQL_RNVisitID IN (7101, 7102, 7104)");
                // Visit 7104 gets a match but no record, for the 404 case.
                Clinical.Query(database, "INSERT INTO webservicedata VALUES (7101, 8101), (7102, 8102), (7104, 8104)");
                Clinical.Query(database, "DELETE FROM Forms_definitions WHERE MySQL_ZCPage_Name = @p0", "3_import_test_form");
                // With its number prefix stripped this name matches the record's import_test_form
                // page.
                Clinical.Query(database, "INSERT INTO Forms_definitions VALUES (@p0, 1)", "3_import_test_form");
                Clinical.Query(database, "DELETE FROM IFormImporterFieldData WHERE MySQLRNVisitID IN (7101, 7102)");
            }
            // Each record's signature URL points at the same server that serves the record.
            File.WriteAllText(records[0], Record(7101, 8444));
            File.WriteAllText(records[1], Record(7102, 8443));
        }

        public void Dispose()
        {
            foreach (string record in records)
            {
                File.Delete(record);
            }
            Clinical.Setting("DatabaseEnvironment", "dev");
            Directory.Delete(folder, true);
        }

        static string Record(int id, int port)
        {
            // Written with single quotes swapped for double ones; the pages cover plain fields, a
            // boolean, a signature URL, medication profiles with a null and a filled subform,
            // medications nested in a sub-page, an unlisted page and a null showformlist.
            return ("{'id':" + id + ",'ClientID':'C-1','import_test_form':[{'pulse':'72','consent':true,'nurse_signature':'https://localhost:" + port + "/images/signature_1001.jpg'}],"
                + "'rn_visit_note':[{'pain_level':'2'}],'unlisted_page':[{'ignored':'yes'}],"
                + "'medication_profile':[{'profiles':[{'id':301,'name_of_medication':'Metformin','dose':'500 mg','medlistsubform':null},"
                + "{'id':302,'name_of_medication':'Lisinopril','dose':'10 mg','medlistsubform':[{'pharmacy':'Main St'}]}]}],"
                + "'health_risk_assessment_form':[{'physical_assessment':[{'weight':'164','medications':[{'id':401,'name_of_medication':'Aspirin','dose':'81 mg'}]}]}],"
                + "'showformlist':null}").Replace('\'', '"');
        }

        static DataTable Rows(string database, int visit)
        {
            // Columns by index: 0 table, 1 medication name, 2 medication id, 3 field name, 4
            // value, 5 matched visit.
            return Clinical.Query(database, "SELECT MySQLTableName, MySQLMedicationName, MySQLMedicationID, FieldName, FieldValue, MatchedToRNVisitID FROM IFormImporterFieldData WHERE MySQLRNVisitID = @p0", visit);
        }

        static string Value(DataTable rows, string table, string medication, string field)
        {
            // Single fails on a missing row and on a duplicate alike.
            return rows.AsEnumerable().Single(r => (string)r[0] == table && (string)r[1] == medication && (string)r[3] == field)[4].ToString();
        }

        [Fact]
        public void ImportsEveryFieldOfTheListedFormsOnce()
        {
            Assert.Equal("Success", new iFormBuilderV60().GetRNVisit_SaveInSqlServer("7101"));
            // The second run checks that importing again adds no duplicate rows.
            Assert.Equal("Success", new iFormBuilderV60().GetRNVisit_SaveInSqlServer("7101"));

            DataTable rows = Rows("DEV", 7101);
            Assert.Equal("72", Value(rows, "import_test_form", "", "pulse"));
            Assert.Equal("1", Value(rows, "import_test_form", "", "consent"));
            Assert.Equal("2", Value(rows, "rn_visit_note", "", "pain_level"));
            Assert.Equal("500 mg", Value(rows, "medication_profile", "Metformin", "dose"));
            // A filled subform is kept as formatted JSON text.
            Assert.Contains("\"pharmacy\": \"Main St\"", Value(rows, "medication_profile", "Lisinopril", "medlistsubform"));
            Assert.Equal(302L, Convert.ToInt64(rows.AsEnumerable().First(r => (string)r[1] == "Lisinopril")[2]));
            // Plain fields of a sub-page are keyed by the sub-page name in the medication column,
            // while its medications use the medication name.
            Assert.Equal("164", Value(rows, "health_risk_assessment_form", "physical_assessment", "weight"));
            Assert.Equal("81 mg", Value(rows, "health_risk_assessment_form", "Aspirin", "dose"));
            Assert.DoesNotContain(rows.AsEnumerable(), r => (string)r[0] == "unlisted_page");
            // Every row carries the match 8101 from webservicedata.
            Assert.All(rows.AsEnumerable(), r => Assert.Equal(8101L, Convert.ToInt64(r[5])));

            string signature = Value(rows, "import_test_form", "", "nurse_signature");
            // The stored value is the downloaded file's name, ending in the served image's name,
            // and that file matches the served image byte for byte.
            Assert.EndsWith("_signature_1001.jpg", signature);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Clinical.Root, "stubs", "forms-api", "images", "signature_1001.jpg")), File.ReadAllBytes(folder + signature));
            Assert.Equal(Rows("DEV", 7101).Rows.Count, rows.AsEnumerable().Select(r => r[0] + "|" + r[1] + "|" + r[3]).Distinct().Count());
        }

        [Fact]
        public void MixedReadsTheProdServerAndWritesDev()
        {
            // Record 7102 exists only on the prod server, so success shows mixed reads prod; its
            // rows must appear in DEV alone.
            Clinical.Setting("DatabaseEnvironment", "mixed");

            Assert.Equal("Success", new iFormBuilderV60().GetRNVisit_SaveInSqlServer("7102"));

            Assert.Equal("72", Value(Rows("DEV", 7102), "import_test_form", "", "pulse"));
            Assert.Empty(Rows("PROD", 7102).Rows);
        }

        [Fact]
        public void SavesOnlyTheFormsDueForTheNurseEmail()
        {
            Clinical.Query("DEV", "DELETE FROM ScheduleofVisits_Forms WHERE MySQL_RNVisitID = 7101");
            // Only rn_visit_note is due for email, so only its rows should be saved.
            Clinical.Query("DEV", "INSERT INTO ScheduleofVisits_Forms (MySQL_RNVisitID, FormName, EmailDue) VALUES (7101, 'rn_visit_note', 1), (7101, 'import_test_form', 0)");

            Assert.Equal("Success", new iFormBuilderV60().GetRNVisit_SaveForNurseEmail("7101"));

            Assert.Equal(new[] { "rn_visit_note" }, Rows("DEV", 7101).AsEnumerable().Select(r => (string)r[0]).Distinct());
        }

        [Fact]
        public void WritesTheListedFormsToTheLogFile()
        {
            iFormBuilderV60 builder = new iFormBuilderV60 { WriteToLogFile = "yes", LogFilePath = folder };

            Assert.Equal("Success", builder.GetRNVisit("7101"));

            // The date format begins with an underscore, giving two underscores before the date in
            // the file name.
            string log = File.ReadAllText(folder + "GetRNVisit_Log_" + DateTime.Now.ToString("_yyyyMMdd") + ".txt");
            Assert.Contains("import_test_form : [", log);
            Assert.Contains("\"pulse\": \"72\"", log);
            Assert.Contains("medication_profile : [", log);
            Assert.DoesNotContain("unlisted_page", log);
        }

        [Fact]
        public void FailsOnABadIdANoMatchAndAMissingRecord()
        {
            iFormBuilderV60 builder = new iFormBuilderV60();

            Assert.Equal("Failure:[MySQL_RNVisitID is not a number]", builder.GetRNVisit_SaveInSqlServer("abc"));
            // No webservicedata row is seeded for 999999, so the call fails and writes nothing.
            Assert.Equal("Failure:[ResultString]", builder.GetRNVisit_SaveForNurseEmail("999999"));
            Assert.Empty(Rows("DEV", 999999).Rows);

            string logged = "SELECT Error FROM ErrorLog WHERE Source = 'GetRNVisit_SaveInSqlServer'";
            int before = Clinical.Query("DEV", logged).Rows.Count;
            // 7104 is matched but has no record, so the forms API answers 404; the failure names
            // the method and visit, and one ErrorLog row is added in DEV.
            string failure = builder.GetRNVisit_SaveInSqlServer("7104");
            Assert.StartsWith("Failure:[GetRNVisit_SaveInSqlServer - MySQL_RNVisitID=7104", failure);
            Assert.Contains("(404)", failure);
            DataTable errors = Clinical.Query("DEV", logged);
            Assert.Equal(before + 1, errors.Rows.Count);
            Assert.Contains("(404)", errors.AsEnumerable().Last()[0].ToString());
        }
    }
}
