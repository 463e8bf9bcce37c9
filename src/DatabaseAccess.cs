/*
 * Runs SQL text and stored procedures against two databases: a MySQL forms database with one fixed
 * connection string, and a SQL Server clinical database. For the clinical database, each method
 * picks its connection string from the DatabaseEnvironment app setting. Each method builds its own
 * connection and a command with a 300-second timeout, then opens, executes and closes through
 * finally or using. No state is kept between calls, so the methods can be called in any order.
 * Every method except InsertIntoIFormImporterFieldData lets database errors reach the caller; that
 * one returns the error text instead, or "" on success.
 */
using System;
using System.Data;
using System.Data.OleDb;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using System.Configuration;

namespace IFormDataSaver
{
    /// <summary>
    /// The class has no fields, so each caller can create an instance per use, as ErrorLog does.
    /// </summary>
    public class DatabaseAccess
    {
        /// <summary>
        /// Runs a query against the forms database. If it fails, the exception reaches the caller.
        /// </summary>
        public DataTable iForm_QueryDB(string SQL)
        {
            // A missing iFormConnectionString entry makes the indexer return null, so ToString
            // throws before any query runs.
            MySqlConnection mySAconn = new MySqlConnection(ConfigurationManager.ConnectionStrings["iFormConnectionString"].ToString());
            MySqlCommand cmd;
            MySqlDataAdapter da;

            DataTable DT;

            cmd = new MySqlCommand();
            cmd.CommandText = SQL;
            // CommandTimeout is in seconds, so long queries get five minutes before failing.
            cmd.CommandTimeout = 300;
            cmd.Connection = mySAconn;

            DT = new DataTable();
            da = new MySqlDataAdapter(cmd);
            try
            {
                mySAconn.Open();

                da.Fill(DT);
            }
            finally
            {
                // Closing in finally releases the connection whether Fill succeeds or throws; the
                // exception still propagates after the close.
                mySAconn.Close();
            }

            return DT;
        }

        /// <summary>
        /// Returns the first column of the first row as text, or "" when there is no row. On failure
        /// the exception reaches the caller.
        /// </summary>
        public String Clinical_QueryDB_SingleValue(String SQL)
        {
            String StrValue = "";

            String strConnString = "";
            // Throws if the DatabaseEnvironment setting is missing. An unlisted value leaves the
            // connection string empty, which makes Open fail and the error reach the caller.
            String strEnv = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();

            // For this reader, "mixed" selects the PROD connection string.
            switch (strEnv)
            {
                case "prod":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
                case "dev":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
                case "mixed":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
            }

            // The using block disposes the connection even when Open or ExecuteScalar throws.
            using (SqlConnection conn = new SqlConnection(strConnString))
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.CommandTimeout = 300;
                cmd.CommandType = CommandType.Text;

                conn.Open();

                // When the query returns no rows, ExecuteScalar gives null, which becomes "".
                StrValue = Convert.ToString(cmd.ExecuteScalar());
            }

            // A NULL first cell also comes back as "", since Convert.ToString of DBNull gives an
            // empty string; a numeric cell such as 42 comes back as "42".
            return StrValue;
        }

        /// <summary>
        /// Returns all rows of a clinical query as a table. Any error reaches the caller.
        /// </summary>
        public DataTable Clinical_QueryDB(String SQL)
        {
            DataTable DT;
            String connStr;
            String strEnv = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();

            // As in the single-value reader, "mixed" selects PROD; unlike it, this switch has an
            // explicit default.
            switch (strEnv)
            {
                case "prod":
                    connStr = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
                case "dev":
                    connStr = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
                case "mixed":
                    connStr = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
                // An unknown environment gives an empty connection string, so Open fails and the
                // error reaches the caller.
                default:
                    connStr = "";
                    break;
            }

            SqlConnection sqlConn = new SqlConnection(connStr);
            SqlCommand cmd = new SqlCommand(SQL, sqlConn);
            cmd.CommandTimeout = 300;

            DT = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            try
            {
                sqlConn.Open();

                da.Fill(DT);
            }
            finally
            {
                // The connection is closed whether or not Fill throws, and the error still reaches
                // the caller afterwards.
                sqlConn.Close();
            }

            return DT;
        }

        /// <summary>
        /// Sends one field value to the ins_IFormImporterFieldData stored procedure. It returns ""
        /// on success, or "InsertIntoIFormImporterFieldData error - " plus the message when Open or
        /// execution fails. Errors raised before the try block are thrown to the caller, such as a
        /// missing setting or a null MySQLMedicationID.
        /// </summary>
        public String InsertIntoIFormImporterFieldData(String MySQLRNVisitID, String MatchedToRNVisitID, String MySQLTableName, String MySQLMedicationName, String MySQLMedicationID, String FieldName, String FieldValue)
        {
            String ExceptionResult = "";

            //this is for updating the clinical db with mysql data

            String strConnString = "";
            String strEnv = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();

            switch (strEnv)
            {
                case "prod":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
                case "dev":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
                case "mixed":
                    // In this method, "mixed" selects the DEV connection string, unlike the query
                    // methods, which use PROD.
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
            }

            SqlConnection sqlConn = new SqlConnection(strConnString);

            SqlCommand cmd;

            cmd = new SqlCommand("ins_IFormImporterFieldData", sqlConn);
            cmd.CommandTimeout = 300;
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add(new SqlParameter("@MySQLRNVisitID", SqlDbType.Int));
            // A string is assigned to an Int parameter and is converted when the command executes,
            // so text such as "abc" fails inside the try and comes back as error text.
            cmd.Parameters["@MySQLRNVisitID"].Value = MySQLRNVisitID;
            cmd.Parameters["@MySQLRNVisitID"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@MatchedToRNVisitID", SqlDbType.Int));
            cmd.Parameters["@MatchedToRNVisitID"].Value = MatchedToRNVisitID;
            cmd.Parameters["@MatchedToRNVisitID"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@MySQLTableName", SqlDbType.VarChar));
            cmd.Parameters["@MySQLTableName"].Value = MySQLTableName;
            cmd.Parameters["@MySQLTableName"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@MySQLMedicationName", SqlDbType.VarChar));
            cmd.Parameters["@MySQLMedicationName"].Value = MySQLMedicationName;
            cmd.Parameters["@MySQLMedicationName"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@MySQLMedicationID", SqlDbType.Int));
            // An empty medication ID is sent as SQL NULL. A null argument throws on ToString here,
            // before the try, so that error reaches the caller.
            if (MySQLMedicationID.ToString() != "")
            {
                cmd.Parameters["@MySQLMedicationID"].Value = MySQLMedicationID;
            }
            else
            {
                cmd.Parameters["@MySQLMedicationID"].Value = System.DBNull.Value;
            }
            
            cmd.Parameters["@MySQLMedicationID"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@FieldName", SqlDbType.VarChar));
            cmd.Parameters["@FieldName"].Value = FieldName;
            cmd.Parameters["@FieldName"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@FieldValue", SqlDbType.VarChar));
            // Boolean text is normalised before sending: "True" becomes "1", "False" becomes "0"
            // and null becomes "". The comparison is case-sensitive, so "true" or "Yes" pass
            // through unchanged.
            if (FieldValue == null)
            {
                FieldValue = "";
            }
            else if (FieldValue == "False")
            {
                FieldValue = "0";
            }
            else if (FieldValue == "True")
            {
                FieldValue = "1";
            }
            cmd.Parameters["@FieldValue"].Value = FieldValue;
            cmd.Parameters["@FieldValue"].Direction = ParameterDirection.Input;

            try
            {
                sqlConn.Open();

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Only the message is kept, so the caller sees the text but not the exception type
                // or stack.
                ExceptionResult = "InsertIntoIFormImporterFieldData error - " + ex.Message;
            }
            finally
            {
                // The connection is closed on both the success path and the error path.
                sqlConn.Close();
            }

            return ExceptionResult;
        }

        /// <summary>
        /// Gets the forms of a visit that are due for e-mailing. Errors reach the caller.
        /// </summary>
        public DataTable SP_ScheduleofVisits_Forms_GetFormsToEmail(String MySQLRNVisitID)
        {
            String strConnString = "";
            String strEnv = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();

            switch (strEnv)
            {
                case "prod":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
                case "dev":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
                // For this reader, "mixed" selects the PROD connection string.
                case "mixed":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
            }

            SqlConnection sqlConn = new SqlConnection(strConnString);

            SqlCommand cmd;
            cmd = new SqlCommand("ScheduleofVisits_Forms_GetFormsToEmail", sqlConn);
            cmd.CommandTimeout = 300;
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add(new SqlParameter("@MySQLRNVisitID", SqlDbType.Int));
            cmd.Parameters["@MySQLRNVisitID"].Value = MySQLRNVisitID;
            cmd.Parameters["@MySQLRNVisitID"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add(new SqlParameter("@UpdateFormState", SqlDbType.Bit));
            // The bit parameter @UpdateFormState is always sent as 0 from this method.
            cmd.Parameters["@UpdateFormState"].Value = 0;
            cmd.Parameters["@UpdateFormState"].Direction = ParameterDirection.Input;

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable DT = new DataTable();

            try
            {
                sqlConn.Open();

                da.Fill(DT);
            }
            finally
            {
                // The connection is closed whether Fill succeeds or throws, and any error then
                // reaches the caller.
                sqlConn.Close();
            }

            return DT;
        }


        /// <summary>
        /// Executes a statement only for its effect. The ExecuteScalar result is not stored, so the
        /// method returns "" whenever it completes. ErrorLog uses it to run its INSERT.
        /// </summary>
        public String Clinical_IFormImporterFieldData_SingleValue(String SQL)
        {
            String StrValue = "";


            String strConnString = "";
            String strEnv = ConfigurationManager.AppSettings["DatabaseEnvironment"].ToString();

            switch (strEnv)
            {
                case "prod":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringPROD"].ToString();
                    break;
                case "dev":
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
                case "mixed":
                    // In this method, "mixed" selects the DEV connection string, matching
                    // InsertIntoIFormImporterFieldData.
                    strConnString = ConfigurationManager.ConnectionStrings["ClinicalConnectionStringDEV"].ToString();
                    break;
            }

            using (SqlConnection conn = new SqlConnection(strConnString))
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.CommandTimeout = 300;
                cmd.CommandType = CommandType.Text;

                try
                {

                    conn.Open();

                    cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    // The exception is rethrown, so callers such as ErrorLog see the failure, and
                    // the using block still disposes the connection.
                    throw ex;
                }
            }


            return StrValue;
        }

    }
}
