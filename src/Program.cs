/*
 * Picks one of three builder methods by the first argument, calls it with the second and prints
 * its result, exiting with 0; a wrong command or argument count prints the usage line and exits
 * with 1.
 */
using System;
using System.Configuration;

namespace IFormDataSaver
{
    /// <summary>
    /// Runs one command: IFormDataSaver.exe GetRNVisit|GetRNVisit_SaveInSqlServer|GetRNVisit_SaveForNurseEmail MySQL_RNVisitID
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Any argument count but two leaves the command empty, so the default case runs and
            // args[1] is never read.
            string command = args.Length == 2 ? args[0] : "";
            iFormBuilderV60 builder = new iFormBuilderV60();

            switch (command)
            {
                case "GetRNVisit":
                    // Only this command copies the log settings from app config onto the builder
                    // before the call.
                    builder.WriteToLogFile = ConfigurationManager.AppSettings["WriteToLogFile"];
                    builder.LogFilePath = ConfigurationManager.AppSettings["LogFilePath"];
                    Console.WriteLine(builder.GetRNVisit(args[1]));
                    return 0;
                case "GetRNVisit_SaveInSqlServer":
                    Console.WriteLine(builder.GetRNVisit_SaveInSqlServer(args[1]));
                    return 0;
                case "GetRNVisit_SaveForNurseEmail":
                    Console.WriteLine(builder.GetRNVisit_SaveForNurseEmail(args[1]));
                    return 0;
                default:
                    Console.WriteLine("Usage: IFormDataSaver.exe GetRNVisit|GetRNVisit_SaveInSqlServer|GetRNVisit_SaveForNurseEmail <MySQL_RNVisitID>");
                    return 1;
            }
        }
    }
}
