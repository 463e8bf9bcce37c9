/*
 * Writes an error record into the clinical database's dbo.ErrorLog table. It builds the INSERT
 * text with quotes escaped and sends it through DatabaseAccess, and any failure reaches the
 * caller.
 */
using System;
using System.Data.OleDb;

namespace IFormDataSaver
{
    class ErrorLog
    {
        public void LogError(string strSource, string strError, string strUsername)
        {
            try
            {
                DatabaseAccess aDA = new DatabaseAccess();

                // Only an empty username gets the default; a null one stays null and is written as
                // "" by SqlQuote.
                if (strUsername == "")
                {
                    strUsername = "IFormDataSaver";
                }

                // The timestamp comes from getDate() on the database server, not from this
                // machine's clock.
                String strSQL = "INSERT INTO dbo.ErrorLog (Source, Error, [Timestamp], Username) VALUES ('" + SqlQuote(strSource) + "', '" + SqlQuote(strError) + "', getDate(), '" + SqlQuote(strUsername) + "')";
                aDA.Clinical_IFormImporterFieldData_SingleValue(strSQL);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Doubling each single quote keeps the value inside its literal: it's becomes it''s. A
        /// null value becomes "".
        /// </summary>
        private static string SqlQuote(string value)
        {
            if (value == null)
            {
                return "";
            }

            return value.Replace("'", "''");
        }

    }

}
