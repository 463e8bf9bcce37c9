/*
 * Pulls one visit record from a remote forms API and stores its form fields in the
 * IFormImporterFieldData table, one row per field. Each save method clears the visit's old rows
 * and looks up its matched visit ID. It then fetches the record as JSON through getAPI or
 * getAPI_DEV and walks the top-level properties. Properties whose names pass a form-name filter go
 * to WriteItemValues, which inserts rows itself or hands medication and health-risk subforms to
 * the two DoInserts helpers. Every API call first gets a fresh bearer token by signing a
 * short-lived HS256 JWT and posting it to a token endpoint. The entry methods open the shared
 * m_objWriter when logging is on and close it in their finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static IFormDataSaver.Models;

namespace IFormDataSaver
{
    public class iFormBuilderV60
    {
        #region " Header "
        /// <summary>
        /// There is one credential pair per environment. The Galmevik pair signs tokens for getAPI
        /// and the DradaNo pair signs tokens for getAPI_DEV. The key becomes the JWT iss claim and
        /// the secret becomes the HMAC signing key.
        /// </summary>
        private string API_ClientKey_Galmevik = "YOUR_PROD_CLIENT_KEY";
        private string API_ClientKey_DradaNo = "YOUR_DEV_CLIENT_KEY";

        private string API_ClientSecret_Galmevik = "YOUR_PROD_CLIENT_SECRET";
        private string API_ClientSecret_DradaNo = "YOUR_DEV_CLIENT_SECRET";

        private string BaseURL_Galmevik = ConfigurationManager.AppSettings["BaseURL_Galmevik"];
        private string BaseURL_DradaNo = ConfigurationManager.AppSettings["BaseURL_DradaNo"];

        /// <summary>
        /// The JWT builders write their JSON templates with single quotes and replace each one with
        /// this double-quote character, which keeps the templates readable inside C# string
        /// literals.
        /// </summary>
        private char quote = '"';

        private string FullURL_Galmevik_V60 = "";
        private string FullURL_DradaNo_V60 = "";

        /// <summary>
        /// The constructor copies the iss values from the client keys. Each aud value serves two
        /// purposes: it is the audience claim in the JWT and the URL the token request is posted
        /// to, so both must stay in step.
        /// </summary>
        public string iss_galmevik { get; set; }
        public string iss_dradano { get; set; }
        public string aud_galmevik_v60 { get; set; }
        public string aud_dradano_v60 { get; set; }
        /// <summary>
        /// Every token fetch overwrites this value. getAPI and getAPI_DEV read it right after
        /// fetching, so it always holds the token of the environment fetched last.
        /// </summary>
        public string AccessToken { get; set; }
        
        /// <summary>
        /// Logging is on only when this value is exactly "yes"; the comparison is ordinal and
        /// case-sensitive. LogFilePath is a directory prefix, and each entry method appends a dated
        /// file name to it.
        /// </summary>
        public string WriteToLogFile { get; set; }
        public string LogFilePath { get; set; }
        /// <summary>
        /// An entry method opens this writer, and its finally block closes it. WriteItemValues and
        /// the two DoInserts helpers write to it but never open it. With logging on, they work only
        /// while an entry method has it open.
        /// </summary>
        public StreamWriter m_objWriter;

        /// <summary>
        /// Field initializers run before this body, so the BaseURL fields have already been read
        /// from configuration when the URLs are built here.
        /// </summary>
        public iFormBuilderV60()
        {
            FullURL_Galmevik_V60 = "https://" + BaseURL_Galmevik + "/exzact/api/v60/oauth/token";
            FullURL_DradaNo_V60 = "https://" + BaseURL_DradaNo + "/exzact/api/v60/oauth/token";
            iss_galmevik = API_ClientKey_Galmevik;
            iss_dradano = API_ClientKey_DradaNo;
            aud_galmevik_v60 = "https://" + BaseURL_Galmevik + "/exzact/api/oauth/token";
            aud_dradano_v60 = "https://" + BaseURL_DradaNo + "/exzact/api/oauth/token";
        }
        #endregion

        #region " User Created GETS and HELPERS "
        /// <summary>
        /// Returns the current time as whole seconds since midnight on 1970-01-01, which the JWT
        /// uses for its iat claim. DateDiff compares the two clock values directly.
        /// </summary>
        public long iat()
        {
            // The string "1/1/1970" reads as January 1 whether the culture puts the month or the
            // day first, so the culture cannot change the epoch.
            DateTime TimeToCalculateFrom = Convert.ToDateTime("1/1/1970"); //uses MM/dd/yyyy
            DateTime CurrentTime = DateTime.Now.ToUniversalTime();
            return Microsoft.VisualBasic.DateAndTime.DateDiff(Microsoft.VisualBasic.DateInterval.Second, TimeToCalculateFrom,
                                           CurrentTime, Microsoft.VisualBasic.FirstDayOfWeek.Sunday,
                                           Microsoft.VisualBasic.FirstWeekOfYear.Jan1);
        }

        /// <summary>
        /// Adds a lifetime to iat(). The JWT builders pass 600, so an iat of 1,000,000 gives an exp
        /// of 1,000,600, a token that is valid for ten minutes.
        /// </summary>
        public long exp(int ExpirationSeconds)
        {
            return iat() + ExpirationSeconds;
        }


        #region Reading GetRNVisit into the log file
        /// <summary>
        /// Fetches a visit record and, with logging on, writes each accepted property to a daily
        /// log file; it writes no database rows. It always reads from the DradaNo host through
        /// getAPI_DEV, whatever DatabaseEnvironment says. Unlike the save methods, it does not read
        /// WriteToLogFile or LogFilePath from config, so the caller must set both first. It returns
        /// "Success" or a "Failure:[...]" string.
        /// </summary>
        public string GetRNVisit(string MySQL_RNVisitID)
        {
            int iCounter = 0;
            int iPos = 0;
            DatabaseAccess db = new DatabaseAccess();
            StringBuilder sbSqlGetformDefs = new StringBuilder();
            List<string> formNames;

            string iClientID = "";
            string iRNVisitID = "";
            string iVisitCode = "";
            string iNotes = "";
            string iBincode = "";
            string iModDevID = "";
            string ihandoutsInRNVisit = "";
            string iID = "";
            string iserver_modified_date = "";

            // The format gives an underscore followed by eight digits for year, month and day.
            // Each day therefore gets its own log file, and later runs on the same day append to
            // it.
            string nowString = DateTime.Now.ToString("_yyyyMMdd");

            if (WriteToLogFile == "yes")
            {
                // The file name is appended to the property itself. The caller must reset
                // LogFilePath to the bare directory before each call on the same instance, or the
                // suffix is added again.
                LogFilePath = LogFilePath + "GetRNVisit_Log_" + nowString + ".txt";
                // The true argument opens the file in append mode, so repeated runs add to the
                // same daily log and never truncate it.
                m_objWriter = new StreamWriter(LogFilePath, true);
                m_objWriter.WriteLine("  " + DateTime.Now);
            }

            try
            {
                // Builds the record address from profile 2, page 23 and the caller's record ID.
                // Here the ID is inserted as given, without being checked as numeric.
                string requestValues = "https://" + BaseURL_DradaNo + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                string rawresp = getAPI_DEV(requestValues, "", "GET");

                //Temporary to replace null with [] blank array so ToList doesn't fail Scheduled item
                rawresp = rawresp.Replace("please_select_visits_to_hide_on_upload\":null", "please_select_visits_to_hide_on_upload\":[]");
                rawresp = rawresp.Replace("showformlist\":null", "showformlist\":[]");

                // Each child of the root object is a JProperty. The loop below casts every child
                // to JProperty, so the response must be a JSON object at its root.
                List<JToken> jsonParsed = JObject.Parse(rawresp).Children().ToList();

                // Builds the list of form names. In SQL Server, SUBSTRING(name,0,2) returns only
                // the first character. When that character is numeric, the text after the first
                // underscore is kept, so "3_uas_visit_form" becomes "uas_visit_form". The query
                // returns one row per stored name along with its highest version, but only column
                // 0 is used.
                sbSqlGetformDefs.Append("SELECT CASE WHEN ISNUMERIC(SUBSTRING(fd.MySQL_ZCPage_Name,0,2))=1 ");
                sbSqlGetformDefs.Append(" THEN SUBSTRING(fd.MySQL_ZCPage_Name,CHARINDEX('_', fd.MySQL_ZCPage_Name)+1, LEN(fd.MySQL_ZCPage_Name))  ");
                sbSqlGetformDefs.Append(" ELSE fd.MySQL_ZCPage_Name  ");
                sbSqlGetformDefs.Append(" END AS TableName, ");
                sbSqlGetformDefs.Append(" Max(MySQL_ZCPage_Version)  ");
                sbSqlGetformDefs.Append("FROM Forms_definitions fd  ");
                sbSqlGetformDefs.Append("GROUP BY MySQL_ZCPage_Name  ");
                sbSqlGetformDefs.Append("ORDER BY TableName ");
                formNames = db.Clinical_QueryDB(sbSqlGetformDefs.ToString()).AsEnumerable().Select(r => r.Field<string>(0)).ToList();

                // Despite its name, this list makes properties pass the filter in the same way as
                // formNames entries, so the properties it names are logged or saved. One entry
                // appears twice, which makes no difference to Contains.
                List<string> forms2skip = new List<string> {
                        "aide_evaluation_form",
                        "photographic_and_video_image_authorization_and_release_form",  
                        "diagnosis_and_treatment_plan",                      
                        "dors_monthly_home_visit_form",
                        "elopement_emergency_plan",
                        "hca_annual_evaluation_form",
                        "hhapca_supervision",
                        "homemaker_monthly_service_report_form",
                        "informed_consent_re_fall_policy_and_release_from_liability_form",
                        "latest_pmv_note",
                        "melletia_consent_form",
                        "health_assessment_form",
                        "health_risk_assessment_form",
                        "health_risk_assessment_peds_03",
                        "health_risk_assessment_peds_04",
                        "health_risk_assessment_peds_1114",
                        "health_risk_assessment_peds_1521",
                        "health_risk_assessment_peds_56",
                        "health_risk_assessment_peds_78",
                        "health_risk_assessment_peds_910",
                        "patient_monitoring_visit_note__westchester_dss",
                        "photographic_and_video_image_authorization_and_release_form",
                        "potentially_avoidable_hospitalization",
                        "priority_codes_and_tals",
                        "quarterly_care_conference_form",
                        "semi_annual_home_visit_form",
                        "showformlist",
                        "transferdischarge_summary",
                        "transitional_care_discharge_record",
                        "transitional_care_initial_record",
                        "transitional_care_revisit_record",
                        "uas_visit_form"
                };

                foreach (JToken item in jsonParsed)
                {
                    JProperty j = (JProperty)item;

                    iCounter = iCounter + 1;

                    // health_risk_assessment_form also appears in the list above, so the explicit
                    // test for medication_profile is the only one that admits a name the list does
                    // not.
                    if ((formNames.Contains(j.Name)) || (forms2skip.Contains(j.Name)) || (j.Name == "health_risk_assessment_form") || (j.Name == "medication_profile"))
                    {
                        // With logging on, an accepted property is written as "name : value" and
                        // the switch is not reached. The switch runs only when logging is off.
                        if (WriteToLogFile == "yes")
                        {
                            m_objWriter.WriteLine(j.Name + " : " + j.Value.ToString());
                        }
                        else
                        {
                            // Only properties that passed the filter above reach this switch, so a
                            // key such as ID or Notes is captured only if its name is also in
                            // formNames or forms2skip.
                            switch (j.Name)
                            {
                                case "ID":
                                    iID = j.Value.ToString();
                                    break;
                                case "server_modified_date":
                                    iserver_modified_date = j.Value.ToString();
                                    break;
                                case "ClientID":
                                    iClientID = j.Value.ToString();
                                    break;
                                case "RNVisitID":
                                    iRNVisitID = j.Value.ToString();
                                    break;
                                case "VisitCode":
                                    iVisitCode = j.Value.ToString();
                                    break;
                                case "Notes":
                                    iNotes = j.Value.ToString();
                                    // Each single quote is doubled, the escaping a SQL string
                                    // literal needs.
                                    iNotes = iNotes.Replace("'", "''");
                                    break;
                                case "Bincode":
                                    // When Bincode is JSON null, it is replaced with a run of
                                    // fourteen zeros so that the field always has text.
                                    if (j.Value.Type != JTokenType.Null)
                                    {
                                        iBincode = j.Value.ToString();
                                    }
                                    else
                                    {
                                        iBincode = "00000000000000";
                                    }
                                    break;
                                case "ModDevID":
                                    iModDevID = j.Value.ToString();
                                    break;
                                case "h14":
                                case "h17":
                                case "h18":
                                case "h19":
                                case "h20":
                                case "h21":
                                case "h22":
                                case "h23":
                                case "h24":
                                case "h25":
                                case "h26":
                                case "h27":
                                case "h28":
                                case "h29":
                                case "h30":
                                case "h31":
                                case "h32":
                                case "h33":
                                case "h34":
                                case "h35":
                                    // Every listed key whose value is exactly "yes" is added to a
                                    // comma-separated list. iPos counts the keys added so far, so
                                    // only the first one goes in without a comma. For example,
                                    // h14=yes, h17=no and h18=yes give "h14,h18".
                                    if (j.Value.ToString() == "yes")
                                    {
                                        if (iPos == 0)
                                        {
                                            ihandoutsInRNVisit = ihandoutsInRNVisit + j.Name;
                                        }
                                        else
                                        {
                                            ihandoutsInRNVisit = ihandoutsInRNVisit + "," + j.Name;
                                        }
                                        iPos = iPos + 1;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                if (WriteToLogFile == "yes")
                {
                    m_objWriter.WriteLine("iID = " + iID);
                    m_objWriter.WriteLine("iserver_modified_date = " + iserver_modified_date);
                    m_objWriter.WriteLine("iClientID = " + iClientID);
                    m_objWriter.WriteLine("iRNVisitID = " + iRNVisitID);
                    m_objWriter.WriteLine("iVisitCode = " + iVisitCode);
                    m_objWriter.WriteLine("iNotes = " + iNotes);
                    m_objWriter.WriteLine("iBincode = " + iBincode);
                    m_objWriter.WriteLine("iModDevID = " + iModDevID);
                    m_objWriter.WriteLine("ihandoutsInRNVisit = " + ihandoutsInRNVisit);
                }
            }
            catch (System.Exception ex)
            {
                // The method name is added to the exception's Source. The failure is written
                // through ErrorLog and returned as a string, not rethrown.
                ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                ErrorLog logerror = new ErrorLog();
                logerror.LogError("GetRNVisit", ex.ToString(), "");
                return "Failure:[" + ex.Source + " - MySQL_RNVisitID = " + MySQL_RNVisitID.ToString() + " - " + ex.Message + "]";
            }
            finally
            {
                // The finally block runs after a success, an early return or a caught exception,
                // so the writer is closed on every path that leaves the try.
                if (WriteToLogFile == "yes")
                {
                    m_objWriter.WriteLine("  " + DateTime.Now);
                    m_objWriter.WriteLine("iCounter is " + iCounter);
                    m_objWriter.Close();
                }
            }

            return "Success";
        }
        #endregion


        #region Saving GetRNVisit to IFormImporterFieldData (INITIAL GET)
        /// <summary>
        /// Does the full import for one visit. It deletes the visit's existing field rows and
        /// requires a non-zero matched visit ID. It then fetches the record from the host chosen by
        /// DatabaseEnvironment and sends each accepted form property to WriteItemValues. Exceptions
        /// from the body are logged through ErrorLog and returned as a "Failure:[...]" string, and
        /// "Success" means every accepted property was written.
        /// </summary>
        public string GetRNVisit_SaveInSqlServer(string MySQL_RNVisitID)
        {
            string strResult = null;           
            int iCounter = 0;
            string matchedToRNVisitID = "";
            DatabaseAccess db = new DatabaseAccess();
            StringBuilder sbSqlGetformDefs = new StringBuilder();

            //We need to check the current database configuration (dev or prod) and read from and write to the correct database
            WriteToLogFile = ConfigurationManager.AppSettings["WriteToLogFile"].ToString();
            // Both keys are read before the try block. If either key is missing, ToString is
            // called on null and the exception leaves the method without a Failure string.
            LogFilePath = ConfigurationManager.AppSettings["LogFilePath"].ToString();

            List<string> formNames;
            string nowString = DateTime.Now.ToString("_yyyyMMdd");

            if (WriteToLogFile == "yes")
            {
                // LogFilePath is reloaded from config on each call, so the date suffix is appended
                // only once per call.
                LogFilePath = LogFilePath + "InsertToDB_Log_" + nowString + ".txt";
                m_objWriter = new StreamWriter(LogFilePath, true);
                m_objWriter.WriteLine("  " + DateTime.Now);
            }


            try
            {
                long visitId;
                // Because the ID is parsed as a long, the two SQL statements below contain only
                // digits. A non-numeric ID returns before any database work is done.
                if (!long.TryParse(MySQL_RNVisitID, out visitId))
                {
                    strResult = "Failure:[MySQL_RNVisitID is not a number]";
                    return strResult;
                }

                // The old rows are deleted first so that a re-import replaces them. The deletion
                // happens even when the matched-ID check below then fails, and nothing is
                // restored.
                string sqlDelete = "DELETE FROM IFormImporterFieldData WHERE MySQLRNVisitID = " + visitId;
                db.Clinical_IFormImporterFieldData_SingleValue(sqlDelete);

                // A NOLOCK read of the matched ID. A result of "0" or an empty string counts as no
                // match and ends the call with a failure.
                string sqlGetMatchedRNVisitID = "Select MatchedToRNVisitID from webservicedata WITH (NOLOCK) where MySQL_RNVisitID = " + visitId;
                matchedToRNVisitID = db.Clinical_QueryDB_SingleValue(sqlGetMatchedRNVisitID);
                // The | operator on two bools evaluates both sides and gives the same result as
                // ||, because the comparisons have no side effects.
                if (matchedToRNVisitID == "0" | matchedToRNVisitID == "")
                {
                    strResult = "Failure:[ResultString]";
                    return strResult;
                }
                                
                string requestValues = "";

                // "prod" and "mixed" both read from the Galmevik host through getAPI, and "dev"
                // reads from DradaNo through getAPI_DEV. Any other value leaves strResult null, so
                // the Replace call below throws and the catch block returns a Failure string.
                string DatabaseEnvironment = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();
                switch (DatabaseEnvironment)
                {
                    case "prod":
                        requestValues = "https://" + BaseURL_Galmevik + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                        strResult = getAPI(requestValues, "", "GET");
                        break;
                    case "dev":
                        requestValues = "https://" + BaseURL_DradaNo + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                        strResult = getAPI_DEV(requestValues, "", "GET");
                        break;
                    case "mixed":
                        requestValues = "https://" + BaseURL_Galmevik + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                        strResult = getAPI(requestValues, "", "GET");
                        break;
                    default:
                        break;
                }

                // getAPI and getAPI_DEV either return the response body or throw. This test
                // handles a body that is exactly the text ERROR.
                if (strResult == "ERROR")
                {
                    strResult = "Failure:[Returned from getAPI with rawresp = 'ERROR']";
                    return strResult;
                }

                //Temporary to replace null with [] blank array so ToList doesn't fail Scheduled item
                strResult = strResult.Replace("please_select_visits_to_hide_on_upload\":null", "please_select_visits_to_hide_on_upload\":[]");
                strResult = strResult.Replace("showformlist\":null", "showformlist\":[]");

                List<JToken> jsonParsed = JObject.Parse(strResult).Children().ToList();
                                
                // w_id takes the record's top-level "id" value when the loop reaches it. pageName
                // is never assigned, so it appears only as an empty part of the log lines.
                string w_id = "";
                string pageName = "";

                sbSqlGetformDefs.Append("SELECT CASE WHEN ISNUMERIC(SUBSTRING(fd.MySQL_ZCPage_Name,0,2))=1 ");
                sbSqlGetformDefs.Append(" THEN SUBSTRING(fd.MySQL_ZCPage_Name,CHARINDEX('_', fd.MySQL_ZCPage_Name)+1, LEN(fd.MySQL_ZCPage_Name))  ");
                sbSqlGetformDefs.Append(" ELSE fd.MySQL_ZCPage_Name  ");
                sbSqlGetformDefs.Append(" END AS TableName, ");
                sbSqlGetformDefs.Append(" Max(MySQL_ZCPage_Version)  ");
                sbSqlGetformDefs.Append("FROM Forms_definitions fd  ");
                sbSqlGetformDefs.Append("GROUP BY MySQL_ZCPage_Name  ");
                sbSqlGetformDefs.Append("ORDER BY TableName ");
                formNames = db.Clinical_QueryDB(sbSqlGetformDefs.ToString()).AsEnumerable().Select(r => r.Field<string>(0)).ToList();
                
                // As in GetRNVisit, names in this list are accepted by the filter, which means
                // they are saved, not skipped.
                List<string> forms2skip = new List<string> {
                        "aide_evaluation_form",
                        "photographic_and_video_image_authorization_and_release_form",  
                        "diagnosis_and_treatment_plan",                      
                        "dors_monthly_home_visit_form",
                        "elopement_emergency_plan",
                        "hca_annual_evaluation_form",
                        "hhapca_supervision",
                        "homemaker_monthly_service_report_form",
                        "informed_consent_re_fall_policy_and_release_from_liability_form",
                        "latest_pmv_note",
                        "melletia_consent_form",
                        "health_assessment_form",
                        "health_risk_assessment_form",
                        "health_risk_assessment_peds_03",
                        "health_risk_assessment_peds_04",
                        "health_risk_assessment_peds_1114",
                        "health_risk_assessment_peds_1521",
                        "health_risk_assessment_peds_56",
                        "health_risk_assessment_peds_78",
                        "health_risk_assessment_peds_910",
                        "patient_monitoring_visit_note__westchester_dss",
                        "photographic_and_video_image_authorization_and_release_form",
                        "potentially_avoidable_hospitalization",
                        "priority_codes_and_tals",
                        "quarterly_care_conference_form",
                        "semi_annual_home_visit_form",
                        "showformlist",
                        "transferdischarge_summary",
                        "transitional_care_discharge_record",
                        "transitional_care_initial_record",
                        "transitional_care_revisit_record",
                        "uas_visit_form"
                };

                // Properties are visited in the order they appear in the JSON, which decides what
                // w_id holds when each form property is saved.
                foreach (JToken item in jsonParsed)
                {
                    JProperty j = (JProperty)item;

                    iCounter = iCounter + 1;

                    // Names found in formNames or forms2skip, plus medication_profile, are treated
                    // as forms. Every other top-level property is treated as record metadata.
                    if ((formNames.Contains(j.Name)) || (forms2skip.Contains(j.Name)) | (j.Name == "health_risk_assessment_form") | (j.Name == "medication_profile"))
                    {
                        // w_id is passed as WriteItemValues' first parameter, MySQLRNVisitID. The
                        // rows therefore carry the record's "id" value only if "id" came earlier
                        // in the JSON than this property; otherwise they carry an empty string.
                        WriteItemValues(w_id, matchedToRNVisitID, j);
                    }
                    else
                    {
                        if (j.Name == "id")
                        {
                            w_id = j.Value.ToString();
                        }

                        if (WriteToLogFile == "yes")
                        { 
                            m_objWriter.WriteLine(w_id.ToString() + " - " + pageName.ToString() + " - " + j.Name.ToString() + " - " + j.Value.ToString());
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The method name and the visit ID are put in front of Source, so both the
                // ErrorLog entry and the returned string show which record failed.
                ex.Source = "GetRNVisit_SaveInSqlServer - MySQL_RNVisitID=" + MySQL_RNVisitID.ToString() + " - " + ex.Source.ToString();
                ErrorLog logerror = new ErrorLog();
                logerror.LogError("GetRNVisit_SaveInSqlServer", ex.ToString(), "");
                strResult = "Failure:[" + ex.Source + " - MySQL_RNVisitID = " + MySQL_RNVisitID.ToString() + " - " + ex.Message + "]";
                return strResult;
            }
            finally
            {
                if (WriteToLogFile == "yes")
                {
                    m_objWriter.WriteLine("  " + DateTime.Now);
                    m_objWriter.WriteLine("iCounter is " + iCounter);                    
                    m_objWriter.Close();
                }
            }
            return "Success";
        }
        #endregion



        #region Saving GetRNVisit to IFormImporterFieldData (NURSE NOTIFICATION GET)
        /// <summary>
        /// Follows the same steps as GetRNVisit_SaveInSqlServer: delete, matched-ID check,
        /// environment switch, fetch and walk. The difference is that the accepted names come only
        /// from a stored procedure for this visit, so only the forms it lists are written. There is
        /// no forms2skip list and no special acceptance of medication_profile here.
        /// </summary>
        public string GetRNVisit_SaveForNurseEmail(string MySQL_RNVisitID)
        {
            string strResult = null;
            int iCounter = 0;
            string matchedToRNVisitID = "";
            DatabaseAccess db = new DatabaseAccess();
            StringBuilder sbSqlGetformDefs = new StringBuilder();
            
            List<string> formNames;

            //We need to check the current database configuration (dev or prod) and read from and write to the correct database
            WriteToLogFile = ConfigurationManager.AppSettings["WriteToLogFile"].ToString();
            LogFilePath = ConfigurationManager.AppSettings["LogFilePath"].ToString();


            string nowString = DateTime.Now.ToString("_yyyyMMdd");

            if (WriteToLogFile == "yes")
            {
                LogFilePath = LogFilePath + "InsertToDB_Log_" + nowString + ".txt";
                m_objWriter = new StreamWriter(LogFilePath, true);
                m_objWriter.WriteLine("  " + DateTime.Now);
            }
            
            
            try
            {
                long visitId;
                if (!long.TryParse(MySQL_RNVisitID, out visitId))
                {
                    strResult = "Failure:[MySQL_RNVisitID is not a number]";
                    return strResult;
                }

                string sqlDelete = "DELETE FROM IFormImporterFieldData WHERE MySQLRNVisitID = " + visitId;
                // As in the initial import, all of the visit's rows are deleted before the
                // matched-ID check. A later failure leaves the visit with no rows.
                db.Clinical_IFormImporterFieldData_SingleValue(sqlDelete);

                string sqlGetMatchedRNVisitID = "Select MatchedToRNVisitID from webservicedata WITH (NOLOCK) where MySQL_RNVisitID = " + visitId;
                matchedToRNVisitID = db.Clinical_QueryDB_SingleValue(sqlGetMatchedRNVisitID);
                if (matchedToRNVisitID == "0" | matchedToRNVisitID == "")
                {
                    strResult = "Failure:[ResultString]";
                    return strResult;
                }

                
                string requestValues = "";

                string DatabaseEnvironment = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();
                switch (DatabaseEnvironment)
                {
                    case "prod":
                        requestValues = "https://" + BaseURL_Galmevik + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                        strResult = getAPI(requestValues, "", "GET");
                        break;
                    case "dev":
                        requestValues = "https://" + BaseURL_DradaNo + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                        strResult = getAPI_DEV(requestValues, "", "GET");
                        break;
                    case "mixed":
                        requestValues = "https://" + BaseURL_Galmevik + "/exzact/api/v60/profiles/2/pages/23/records/" + MySQL_RNVisitID;
                        strResult = getAPI(requestValues, "", "GET");
                        break;
                    default:
                        break;
                }

                if (strResult == "ERROR")
                {
                    strResult = "Failure:[Returned from getAPI with rawresp = 'ERROR']";
                    return strResult;
                }


                //Temporary to replace null with [] blank array so ToList doesn't fail Scheduled item
                strResult = strResult.Replace("please_select_visits_to_hide_on_upload\":null", "please_select_visits_to_hide_on_upload\":[]");
                strResult = strResult.Replace("showformlist\":null", "showformlist\":[]");

                List<JToken> jsonParsed = JObject.Parse(strResult).Children().ToList();

                string w_id = "";
                string pageName = "";


                // Takes the third column (index 2) of each row the stored procedure returns as a
                // form name to compare with the top-level JSON property names.
                formNames = db.SP_ScheduleofVisits_Forms_GetFormsToEmail(MySQL_RNVisitID).AsEnumerable().Select(r => r.Field<string>(2)).ToList();

                foreach (JToken item in jsonParsed)
                {
                    JProperty j = (JProperty)item;

                    iCounter = iCounter + 1;


                    //If `JProperty j` exists in GetForms then 
                    if ( (formNames.Contains(j.Name)) )
 
                    { 
                        WriteItemValues(w_id, matchedToRNVisitID, j);
                    }
                    else
                    {
                        if (j.Name == "id")
                        {
                            w_id = j.Value.ToString();
                        }

                        if (WriteToLogFile == "yes")
                        {
                            m_objWriter.WriteLine(w_id.ToString() + " - " + pageName.ToString() + " - " + j.Name.ToString() + " - " + j.Value.ToString());
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ex.Source = "GetRNVisit_SaveForNurseEmail - MySQL_RNVisitID=" + MySQL_RNVisitID.ToString() + " - " + ex.Source.ToString();
                ErrorLog logerror = new ErrorLog();
                logerror.LogError("GetRNVisit_SaveForNurseEmail", ex.ToString(), "");
                strResult = "Failure:[" + ex.Source + " - MySQL_RNVisitID = " + MySQL_RNVisitID.ToString() + " - " + ex.Message + "]";
                return strResult;
            }
            finally
            {
                if (WriteToLogFile == "yes")
                {
                    m_objWriter.WriteLine("  " + DateTime.Now);
                    m_objWriter.WriteLine("iCounter is " + iCounter);
                    m_objWriter.Close();
                }
            }
            return "Success";
        }
        #endregion


        /// <summary>
        /// Writes one form property to IFormImporterFieldData. Each subrecord under the property
        /// must be a JSON object. The profiles list of medication_profile and five named sections
        /// of health_risk_assessment_form go to the DoInserts helpers. Every other field becomes
        /// one row with empty fourth and fifth columns. Exceptions are tagged with this method's
        /// name and rethrown, and the calling entry method turns them into a Failure string.
        /// </summary>
        public void WriteItemValues(string MySQLRNVisitID, string MatchedToRNVisitID, JProperty item)
        {
            DatabaseAccess db = new DatabaseAccess();
            string itemName = item.Name;
            string val = "";

            try
            {
                // Values() gives each subrecord under the property. Casting it to JObject throws
                // if an element is a scalar or an array.
                foreach (JToken i in item.Values())
                {
                    foreach (JProperty ii in ((JObject)i).Properties())
                    {
                        // The & operator evaluates both comparisons. The result matches &&,
                        // because neither comparison has a side effect.
                        if (itemName == "medication_profile" & ii.Name.ToString() == "profiles")
                        {
                            // The elements of the profiles array are serialized back into a JSON
                            // array string. The helper parses that string again, one profile at a
                            // time.
                            string jsonSerializedItem = JsonConvert.SerializeObject(ii.Values());
                            DoInsertsForMedicationProfile(MySQLRNVisitID, MatchedToRNVisitID, itemName, jsonSerializedItem);
                        }
                        else if (itemName == "health_risk_assessment_form" & (ii.Name.ToString() == "physical_assessment" | ii.Name.ToString() == "functional_assessment" | ii.Name.ToString() == "medication_managment" | ii.Name.ToString() == "behavioral_psych_risk_factors_and_bio_messures" | ii.Name.ToString() == "risk_assessment")) {
                            string jsonSerializedItem = JsonConvert.SerializeObject(ii.Values());
                            DoInsertsForMELLETIA(MySQLRNVisitID, MatchedToRNVisitID, itemName, ii.Name.ToString(), jsonSerializedItem);
                        }
                        else
                        {
                            val = ii.Value.ToString();

                            // A value whose text contains this form name anywhere is dropped, and
                            // no row is written for that field.
                            if (!val.Contains("elopement_emergency_plan"))
                            {

                                // A value containing ".jpg" and "http" anywhere in it is treated
                                // as an image URL. The file is downloaded, and the row stores the
                                // local file name.
                                if (val.Contains(".jpg") && val.Contains("http"))
                                {
                                    // The directory and the file name are joined by plain
                                    // concatenation, so the configured path must end with a
                                    // directory separator.
                                    string signatureImageDir = ConfigurationManager.AppSettings["SignatureImagePath"].ToString();
                                    WebClient client = new WebClient();
                                    // For example, ".../sig/abc.jpg" gives "abc.jpg", which
                                    // becomes something like "Q7ZK2M0A_abc.jpg" after the random
                                    // prefix is added.
                                    int lastPos = val.LastIndexOf("/") + 1;
                                    string usableFilename = Path.GetFileName(val.Substring(lastPos));
                                    usableFilename = RandomString(8) + "_" + usableFilename;
                                    // If a file with that prefixed name already exists, the
                                    // download is skipped and val keeps the original URL, which is
                                    // then stored as the field's value.
                                    if (!File.Exists(signatureImageDir + usableFilename))
                                    {
                                        client.DownloadFile(val, signatureImageDir + usableFilename);
                                        val = usableFilename;
                                    }
                                    client.Dispose();
                                }

                                if (WriteToLogFile == "yes")
                                {
                                    m_objWriter.WriteLine(MySQLRNVisitID.ToString() + " - " + itemName.ToString() + " - " + ii.Name.ToString() + " - " + val.ToString());
                                }
                                // The fourth and fifth arguments are empty here. The DoInserts
                                // helpers fill them with a sub-table name or a medication name and
                                // profile ID.
                                db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, itemName.ToString(), "", "", ii.Name.ToString(), val.ToString());
                            }
                            
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                throw;
            }
        }

        //generates a random prefix for downloaded image filenames
        private string RandomString(int size)
        {
            // Builds a string of the given length from a 36-character alphabet. Next(0, 36)
            // returns a value from 0 to 35, so every index is valid. On .NET Framework, new
            // Random() is seeded from the clock, so two calls in the same clock tick can return
            // the same string.
            string input = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Random random = new Random();
            StringBuilder sbRandom = new StringBuilder();
            for (int position = 1; position <= size; position++)
            {
                int charIndex = random.Next(0, input.Length);
                sbRandom.Append(input.Substring(charIndex, 1));
            }
            return sbRandom.ToString();
        }



        #region " Authorization "  

        /// <summary>
        /// Exchanges a signed JWT for an access token and stores it in AccessToken. It sends a POST
        /// to the token URL, which is also the JWT audience, with the JWT as a jwt-bearer
        /// assertion. Only a WebException is tagged with the method name before it is rethrown.
        /// Other exceptions pass through as they are.
        /// </summary>
        public void GetGalmevikAccessToken()
           {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(aud_galmevik_v60));

            string jwtToken = CreateGalmevikJWT();

            // The grant type is percent-encoded because the body is built by hand. The JWT needs
            // no encoding, since base64url text uses only letters, digits, '-', '_' and dots.
            string requestParams = "grant_type=urn%3Aietf%3Aparams%3Aoauth%3Agrant-type%3Ajwt-bearer&assertion=" + jwtToken;

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(requestParams);

            request.Method = "POST";
            request.ContentType = "application/json";
            // ContentLength must match the exact byte count written below, or the request stream
            // rejects the write.
            request.ContentLength = byteArray.Length;

            // The process's default Windows credentials are attached as well. The API itself is
            // authorized by the JWT assertion in the body.
            request.UseDefaultCredentials = true;
            request.PreAuthenticate = true;
            request.Credentials = CredentialCache.DefaultCredentials;

            using (Stream dataStream = request.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
                try
                {
                    using (WebResponse WEBresponse = request.GetResponse())
                    {
                        string rawresp = new StreamReader(WEBresponse.GetResponseStream()).ReadToEnd();

                        // The response is read as a flat string dictionary. If it is null or has
                        // no access_token key, AccessToken keeps its previous value and no error
                        // is raised.
                        Dictionary<string, string> token = JSONtoData(rawresp);
                        if (token != null)
                        {
                            foreach (KeyValuePair<string, string> item in token)
                            {
                                if (item.Key == "access_token")
                                {
                                    AccessToken = item.Value;
                                }
                            }
                        }
                    }
                    return;

                }
                catch (WebException ex)
                {
                    ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the compact JWT header.claims.signature. Both JSON parts are base64url-encoded,
        /// and the signature is HMAC-SHA256 over the encoded "header.claims" text, keyed with the
        /// Galmevik client secret.
        /// </summary>
        private string CreateGalmevikJWT()
        {

            string returnString;
            byte[] signatureBytes;

            string headerClaims = Strings.Replace("{'alg':'HS256','typ':'JWT'}", "'", quote.ToString());
            // The claims give the client key as issuer and the token URL as audience, with exp set
            // 600 seconds after iat. iat() is read twice, so the two values can differ by a second
            // if the clock ticks in between.
            string claims = Strings.Replace("{'iss':'" + iss_galmevik + "', 'aud':'" + aud_galmevik_v60 + "', 'exp':" + exp(600).ToString() + ", 'iat':" + iat().ToString() + "}", "'", quote.ToString()); 

            returnString = ToBase64URL(headerClaims) + "." + ToBase64URL(claims);

            HMACSHA256 HS256 = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(API_ClientSecret_Galmevik));
            signatureBytes = HS256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(returnString));

            string signature = ToBase64URL(signatureBytes);

            return returnString + "." + signature;
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes, then applies the byte overload below.
        /// </summary>
        private string ToBase64URL(string text)
        {
            byte[] textArray = System.Text.Encoding.UTF8.GetBytes(text);
            return ToBase64URL(textArray);
        }

        /// <summary>
        /// Converts standard base64 to the URL-safe form: '+' becomes '-', '/' becomes '_', and the
        /// trailing '=' padding is removed.
        /// </summary>
        private string ToBase64URL(byte[] byt)
        {
            String returnString = Convert.ToBase64String(byt);

            returnString = returnString.Replace("+", "-").Replace("/", "_");

            // Padding occurs only at the end, so each '=' that is found removes the last
            // character. The index then steps back to check the new end. For example, "QQ=="
            // becomes "QQ=" and then "QQ". The loop exits once the index reaches the new length.
            for (int i = 0; i <= returnString.Length - 1; i++)
            {
                if (returnString[i] == '=')
                {
                    returnString = Strings.Left(returnString, returnString.Length - 1);
                    i = i - 1;
                }
            }
            return returnString;
        }

        /// <summary>
        /// Parses a flat JSON object into string pairs. The token methods use it to find
        /// access_token.
        /// </summary>
        private Dictionary<string, string> JSONtoData(string dataJSON)
        {
            JavaScriptSerializer oJS = new JavaScriptSerializer();
            return oJS.Deserialize<Dictionary<string, string>>(dataJSON);
        }

        /// <summary>
        /// Fetches a new Galmevik token on every call, then sends the request with a Bearer header
        /// and returns the whole response body as text. A non-success HTTP status makes GetResponse
        /// throw a WebException. That exception, like any other, gets this method's name added to
        /// its Source and is rethrown.
        /// </summary>
        private string getAPI(string URL, string post_values, string postMethod = "POST", bool retry = true)
        {
            GetGalmevikAccessToken();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);

            string responseData = "";
            request.Method = postMethod;
            request.ContentType = "application/json";
            request.Headers.Add("Authorization", "Bearer " + AccessToken);

            try
            {
                using (StreamReader readresponse = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    responseData = readresponse.ReadToEnd();
                }

                return responseData;

            }
            catch (Exception ex)
            {
                ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                throw;
            }
        }

        /// <summary>
        /// Matches getAPI, except that it uses the DradaNo token. Because it also overwrites the
        /// shared AccessToken, interleaved calls to the two methods each fetch their own token
        /// first.
        /// </summary>
        private string getAPI_DEV(string URL, string post_values, string postMethod = "POST", bool retry = true)
        {
            GetDradaNoAccessToken();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
            
            string responseData = "";
            request.Method = postMethod;
            request.ContentType = "application/json";
            request.Headers.Add("Authorization", "Bearer " + AccessToken);

            try
            {
                using (StreamReader readresponse = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    responseData = readresponse.ReadToEnd();
                }

                return responseData;

            }
            catch (Exception ex)
            {
                ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                throw;
            }
        }

        /// <summary>
        /// Does the same exchange as GetGalmevikAccessToken, using the DradaNo key, secret and
        /// token URL.
        /// </summary>
        public void GetDradaNoAccessToken()
        {
            // SecurityProtocol is a process-wide setting. After this call, TLS 1.0, 1.1 and 1.2
            // are allowed for every later request in the process, Galmevik requests included.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(aud_dradano_v60));

            string jwtToken = CreateDradaNoJWT();

            string requestParams = "grant_type=urn%3Aietf%3Aparams%3Aoauth%3Agrant-type%3Ajwt-bearer&assertion=" + jwtToken;

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(requestParams);

            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = byteArray.Length;

            request.UseDefaultCredentials = true;
            request.PreAuthenticate = true;
            request.Credentials = CredentialCache.DefaultCredentials;

            using (Stream dataStream = request.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
                try
                {
                    using (WebResponse WEBresponse = request.GetResponse())
                    {
                        string rawresp = new StreamReader(WEBresponse.GetResponseStream()).ReadToEnd();

                        Dictionary<string, string> token = JSONtoData(rawresp);
                        if (token != null)
                        {
                            foreach (KeyValuePair<string, string> item in token)
                            {
                                if (item.Key == "access_token")
                                {
                                    AccessToken = item.Value;
                                }
                            }
                        }
                    }
                    return;

                }
                catch (WebException ex)
                {
                    ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                    throw;
                }

            }
        }

        /// <summary>
        /// Builds the DradaNo JWT in the same way as CreateGalmevikJWT, using the DradaNo issuer,
        /// audience and secret.
        /// </summary>
        private string CreateDradaNoJWT()
        {

            string returnString;
            byte[] signatureBytes;

            string headerClaims = Strings.Replace("{'alg':'HS256','typ':'JWT'}", "'", quote.ToString());
            string claims = Strings.Replace("{'iss':'" + iss_dradano + "', 'aud':'" + aud_dradano_v60 + "', 'exp':" + exp(600).ToString() + ", 'iat':" + iat().ToString() + "}", "'", quote.ToString());

            returnString = ToBase64URL(headerClaims) + "." + ToBase64URL(claims);
            
            HMACSHA256 HS256 = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(API_ClientSecret_DradaNo));
            signatureBytes = HS256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(returnString));

            string signature = ToBase64URL(signatureBytes);

            return returnString + "." + signature;
        }


        #endregion

        //for adding medication profiles
        private void DoInsertsForMedicationProfile(string MySQLRNVisitID, string MatchedToRNVisitID, string MySQLTableName, string JsonSerialized)
        {
            
            // Writes each medication profile in a JSON array as a set of field rows. Every row is
            // tagged with the profile's medication name and ID, so one profile's fields can be
            // regrouped. Exceptions raised in the loop are tagged with this method's name and
            // rethrown.
            DatabaseAccess db = new DatabaseAccess();
            string itemString = "";
            string name_of_medication = "";
            string profileId = "";

            // The array is split into one JSON string per profile so that each can be read into
            // the Profiles model. This step runs before the try block, so a parse error here
            // leaves without a Source tag.
            string[] resultJson  = JsonConvert.DeserializeObject<List<object>>(JsonSerialized).Select(profileObject => JsonConvert.SerializeObject(profileObject)).ToArray();

            try
            {
                foreach (var item in resultJson)
                {
                    Profiles profile = JsonConvert.DeserializeObject<Profiles>(item);

                    if (WriteToLogFile == "yes")
                    {
                        // Only the medication name and diagnosis are logged. The full set of
                        // fields is not repeated in the log.
                        m_objWriter.WriteLine(MySQLRNVisitID.ToString() + " - " + MySQLTableName.ToString() + " - Profiles - " + profile.name_of_medication + " - " + profile.diagnosis + " etc.");
                    }

                    name_of_medication = profile.name_of_medication;
                    // profileId goes into the fifth column of every row below. Together with the
                    // name in the fourth column, it identifies the profile a row belongs to.
                    profileId = profile.id.ToString();                    

                    // Each profile yields 29 rows, one per listed field. For example, a profile
                    // with ID 7 named "X" gives 29 rows, each tagged "X" and "7", and its "id" row
                    // also has the value "7".
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "id", profile.id.ToString());
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "parent_record_id", profile.parent_record_id.ToString());
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "parent_page_id", profile.parent_page_id.ToString());
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "parent_element_id", profile.parent_element_id.ToString());

                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "created_date", profile.created_date);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "created_by", profile.created_by);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "created_location", profile.created_location);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "created_device_id", profile.created_device_id);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "modified_date", profile.modified_date);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "modified_by", profile.modified_by);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "modified_location", profile.modified_location);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "modified_device_id", profile.modified_device_id);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "server_modified_date", profile.server_modified_date);

                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "javascript_state", profile.javascript_state);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "visit_date", profile.visit_date);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "name_of_medication", profile.name_of_medication);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "start_date", profile.start_date);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "new_or_changed", profile.new_or_changed);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "dose", profile.dose);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "route", profile.route);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "frequency", profile.frequency);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "frequency_other", profile.frequency_other);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "diagnosis", profile.diagnosis);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "discontinued_date", profile.discontinued_date);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "med_status", profile.med_status);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "what_changes", profile.what_changes);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "initials", profile.initials);
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "license_number", profile.license_number);
                    // Convert.ToString turns a null subform into an empty string, so this last
                    // insert still receives text.
                    itemString = itemString + db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, MySQLTableName.ToString(), name_of_medication, profileId, "medlistsubform", Convert.ToString(profile.medlistsubform));
                }                
            }
            catch (System.Exception ex)
            {
                ex.Source = ex.Source + System.Reflection.MethodBase.GetCurrentMethod().Name;
                throw;
            }
        }

        // Takes the iForm name for the parent and the subform name as a separate string element
        private void DoInsertsForMELLETIA(string MySQLRNVisitID, string MatchedToRNVisitID, string MySQLTableName, string MySQLSubTableName, string JsonSerialized)
        {
            // Writes the properties of each object in one health-risk section as rows. Any nested
            // "medications" list is passed to DoInsertsForMedicationProfile. Unlike the other
            // helpers, it does not catch and tag exceptions, so they reach the caller untagged.
            if (WriteToLogFile == "yes")
            {
                m_objWriter.WriteLine("in DoInsertsForMELLETIA");
                m_objWriter.WriteLine(MySQLRNVisitID.ToString() + " - " + MySQLTableName.ToString() + " - PropertyName - " + MySQLSubTableName.ToString());
            }

            DatabaseAccess db = new DatabaseAccess();
            string tableName = "";

            List<object> JsonObjects = JsonConvert.DeserializeObject<List<object>>(JsonSerialized);
            // With an empty sub-table name, tableName is empty; otherwise it is the parent name.
            // Every call from WriteItemValues passes one of five non-empty section names, so these
            // rows are filed under the parent form name with the section name in the fourth
            // column.
            if (MySQLSubTableName == "")
            {
                tableName = MySQLSubTableName;
            }
            else
            {
                tableName = MySQLTableName;
            }
            
            foreach (var jsonObject in JsonObjects)
            {
                // Each element of the section's array must be a JSON object, or this cast throws.
                foreach (JProperty ii in ((JObject)jsonObject).Properties())                    
                {
                    // Medication rows use tableName but put the medication name and profile ID in
                    // the fourth and fifth columns, not the section name.
                    if (ii.Name.ToString() == "medications")
                    {
                        string jsonRecord = JsonConvert.SerializeObject(ii.Values());

                        DoInsertsForMedicationProfile(MySQLRNVisitID, MatchedToRNVisitID, tableName, jsonRecord);
                    }
                    else
                    {
                        if (WriteToLogFile == "yes")
                        {
                            m_objWriter.WriteLine(MySQLRNVisitID.ToString() + " - " + tableName.ToString() + " - " + MySQLSubTableName.ToString() + " - " + ii.Name.ToString() + " - " + ii.Value.ToString());
                        }
                        // The fifth column is left empty, and each value is stored as its JSON
                        // text, so a nested object or array is stored as serialized text.
                        db.InsertIntoIFormImporterFieldData(MySQLRNVisitID, MatchedToRNVisitID, tableName.ToString(), MySQLSubTableName, "" , ii.Name.ToString(), ii.Value.ToString());
                    }
                }
            }
        }
    }
    #endregion
}
