/*
 * Runs a one-shot update when the form loads: it reads command-line switches, gathers machine and
 * site details and a config XML through common-library helpers, and, if the config has a root and
 * a release type was found, runs a fixed sequence of service, database and download steps. Each
 * helper returns its value paired with a collection of log entries, which LoggingCol passes one by
 * one to Logging. Logging writes to the text box and a log file and updates shared state: Result
 * turns false on any failed entry, errorMessages collects failures, and returnMessage collects
 * entries flagged for the dashboard. WebServiceUpdate then reports that state, and without the
 * showui switch the application exits.
 */
using System;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Threading;
using System.IO;
using static CalneLia_Common.Common;

namespace DorneRia
{
    public partial class BELRITOUpdate : Form
    {
        /// <summary>
        /// Set only by an argument containing "showui"; when false the form stays hidden and the
        /// process exits after the report.
        /// </summary>
        private bool showUI = false;
        private string releaseType = "unknown";
        private bool ranAsAdmin = false;
        private string LogLMISessionName = "unknown";
        /// <summary>
        /// Starts true and is only ever set to false, by Logging on an entry that is not a success,
        /// so a single failure anywhere makes the whole run report FAILED.
        /// </summary>
        private bool Result = true;
        /// <summary>
        /// Built by Logging from entries with returnToDash set and sent by WebServiceUpdate.
        /// </summary>
        private string returnMessage;
        /// <summary>
        /// Grows on each failed entry and is printed at the end when Result is false.
        /// </summary>
        private string errorMessages;
        private string NatCode = "unknown";
        private string userName = "unknown";
        private string machineName = "unknown";
        private string InstallerVersion = "version unknown";
        private XDocument Config;
        private int ClinSysID = 0;
        private string ClinSysName = "unknown";
        private string SourceConfigDirValue = "NotSet";
        private bool QA = false;
        private string webReference = "UNKNOWN";
        private int retries = 10;
        private string connectionString = "UNKNOWN";

    public BELRITOUpdate()
    {
        InitializeComponent();
    }

        private void BELRITOUpdate_Load(object sender, EventArgs e)
        {
            // Runs before the first Logging call; Logging recreates the log file with a header
            // line when it is missing.
            removeLogFile(Application.StartupPath);
            string fullCommandlineString = "";
            foreach (string s in Environment.GetCommandLineArgs())
            {
                fullCommandlineString = fullCommandlineString + s;

                // Matching is case-insensitive and by substring, and the else-if chain checks
                // showui first, then qateam, then retries; for example, "/ShowUI" and "showui=yes"
                // both set showUI.
                if (s.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (s.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (s.ToLower().Contains("retries"))
                {
                    try
                    {
                        // Removing "retries=" leaves "5" for "retries=5" but "/5" for
                        // "/retries=5", which makes int.Parse throw; the catch then removes
                        // "/retries=" instead and gets 5. A value that is not a number in either
                        // form throws from the catch.
                        retries = int.Parse(s.ToLower().Replace("retries=",""));
                    }
                    catch
                    {
                        retries = int.Parse(s.ToLower().Replace("/retries=", ""));
                    }
                }
            }

            // The designer already starts the form minimized; this hides it fully for silent runs,
            // while showui gives a normal window in the taskbar.
            if (showUI == false)
            {
                this.Visible = false;
                this.ShowIcon = false;
                this.WindowState = FormWindowState.Minimized;
            }
            else
            {
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }

            // The whole update runs synchronously inside Load, so the window is repainted here
            // before the long steps begin.
            this.Refresh();

            // Each lookup replaces an "unknown" default and logs its entries at once, so the log
            // follows the order of these calls.
            var natCodeResult = getNatCode();
            NatCode = natCodeResult.Item1;
            LoggingCol(natCodeResult.Item2);

            var clinSysIDResult = getClinSysID();
            ClinSysID = clinSysIDResult.Item1;
            LoggingCol(clinSysIDResult.Item2);

            // Needs the ClinSysID fetched just above, so it must follow getClinSysID.
            var clinSysNameResult = getClinSysName(ClinSysID);
            ClinSysName = clinSysNameResult.Item1;
            LoggingCol(clinSysNameResult.Item2);

            var userNameResult = getUserName();
            userName = userNameResult.Item1;
            LoggingCol(userNameResult.Item2);

            var machineNameResult = getMachineName();
            machineName = machineNameResult.Item1;
            LoggingCol(machineNameResult.Item2);

            var logResult = LogLMISessionID();
            LogLMISessionName = logResult.Item1;
            LoggingCol(logResult.Item2);

            var ranAsAdminResult = CalneLia_Common.Common.ranAsAdmin();
            ranAsAdmin = ranAsAdminResult.Item1;
            LoggingCol(ranAsAdminResult.Item2);

            InstallerVersion = Application.ProductVersion + " - IM Belrito update";

            var readConfigResult = readXMLconfig(Application.ProductName, "EDT");
            Config = readConfigResult.Item1;
            LoggingCol(readConfigResult.Item2);

            // Without a root element, none of the version, web reference or update steps run; the
            // report still goes out, with webReference left at "UNKNOWN".
            if (Config.Root != null)

            {
                // The release type comes from this build's version, the config and the QA flag; it
                // selects the downloads, custom SQL and component steps below.
                var versionCheck = checkVersion(Application.ProductVersion, Config, QA);
                releaseType = versionCheck.Item1;
                LoggingCol(versionCheck.Item2);

                var webResult = getWebReference(Config, releaseType);
                webReference = webResult.Item1;
                LoggingCol(webResult.Item2);

                // An empty release type skips both the update steps and the service starts, but
                // the report below still runs.
                if (!String.IsNullOrEmpty(versionCheck.Item1))
                {
                    // Only clinical system 10 gets the update; any other ID logs a failure flagged
                    // for the dashboard, which sets Result to false, and then goes on to the
                    // service starts.
                    if (ClinSysID == 10) //IM1
                    {
                        Logging("Clinical System", "Generic IM Events to follow", true, false);

                        LoggingCol(updatePostgresqlConf());
                        LoggingCol(restartPostGres());
                        LoggingCol(StartService("MSSQL$APOLLOMED",0));

                        // The regulator is stopped and its status checked before TCP is enabled on
                        // the named SQL instance, files are downloaded and database changes are
                        // made.
                        LoggingCol(StopService("EvmeriaRegulator",3));
                        LoggingCol(checkServiceStatus("EvmeriaRegulator",3));

                        LoggingCol(EnableSqlServerTcp(".", "APOLLOMED"));

                        LoggingCol(downloadFiles(Config, releaseType.ToLower(), ""));

                        // The connection string found here is used by every SQL step that follows.
                        var sqlLoginResult = checkSQLLogin();
                        connectionString = sqlLoginResult.Item1;
                        LoggingCol(sqlLoginResult.Item2);

                        LoggingCol(executeSQL(connectionString, SQL_IM1_Reset_SA_Password(), "SQL_IM1_Reset_SA_Password",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_Reset_Poll_Interval(), "SQL_IM1_Reset_Poll_Interval",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_UpdateMetrics_RunInHour(), "SQL_IM1_UpdateMetrics_RunInHour",0));

                        LoggingCol(executeSQLwithResult(connectionString, SQL_IM1_GetSourceConfigValues_RUNINHOUR(), "SQL_Check_RUNINHOUR"));

                        // The directory value read here replaces "NotSet" and is passed straight
                        // to checkDirSize.
                        var sourceConfigDirResult = executeSQLwithResultSetSourceConfigDirValue(connectionString, SQL_IM1_GetSourceConfigValue_DIRECTORY(), "SQL_Check_DIRECTORY");
                        SourceConfigDirValue = sourceConfigDirResult.Item1;
                        LoggingCol(sourceConfigDirResult.Item2);

                        LoggingCol(checkDirSize(SourceConfigDirValue));

                        // The procedure statement is run in CREATE form and then in ALTER form,
                        // and the procedure is then run with NatCode.
                        LoggingCol(executeSQL(connectionString, SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("CREATE"), "SQL_IM1_CREATE_PROCEDURE_Evmeria_SourceManager_Configuration",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("ALTER"), "SQL_IM1_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(NatCode), "SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration",0));

                        LoggingCol(executeSQL(connectionString, SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM(), "SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_CreateUser_NTAUTHORITYSYSTEM(), "SQL_IM1_CreateUser_NTAUTHORITYSYSTEM",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_AlterUser_NTAUTHORITYSYSTEM(), "SQL_IM1_AlterUser_NTAUTHORITYSYSTEM",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM(), "SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_UpdateRegulatorConfigTable(), "SQL_IM1_UpdateRegulatorConfigTable",0));
                        LoggingCol(executeSQL(connectionString, SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1(), "SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1",0));
                        LoggingCol(runCustomSQLFromXML(Config, releaseType, connectionString, ClinSysID));
                        LoggingCol(updateRegulatorConfigAWS(Config, releaseType, NatCode));
                        
                        // These are marker lines only; no steps run between the Belrito start and
                        // complete markers.
                        Logging("Clinical System", "Generic IM Events Complete", true, false);

                        Logging("Clinical System", "Belrito Events to follow", true, false);

                        Logging("Clinical System", "Belrito Events Complete", true, false);

                        LoggingCol(setSourceConfigValues(Config, releaseType, connectionString));

                        // The data collection and guardian services are each stopped before the
                        // component step for this release type runs.
                        LoggingCol(StopService("EvmeriaDataCollection",3));
                        LoggingCol(evmeriaADC(releaseType));
                        LoggingCol(StopService("EvmeriaGuardian",3));
                        LoggingCol(evmeriaGuardian(releaseType));


                    }
                    else
                    {
                        Logging("Clinical System", "ERROR: System is " + ClinSysName + " - cannot run the IM1 Belrito update", false, true);
                    }

                    // Runs for any non-empty release type, the non-IM1 branch included, so the
                    // three services are started whatever happened above.
                    LoggingCol(StartService("EvmeriaRegulator",3));
                    LoggingCol(StartService("EvmeriaDataCollection",3));
                    LoggingCol(StartService("EvmeriaGuardian",3));
                    LoggingCol(checkServiceStatusFinal("EvmeriaRegulator",3));

                    LoggingCol(checkA3Status());

                    
                }
            }
            else
            {
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }

            // Runs whether or not the config had a root, so the outcome of the run is reported in
            // either case.
            WebServiceUpdate();

            if (showUI == false)
            {
                // Without showui the process ends here; with it, the window stays open to show the
                // log.
                Application.Exit();
                this.Close();
            }
        }
        /// <summary>
        /// Reports the run to the key delivery service up to three times and sleeps 30 seconds
        /// after each failed attempt, the last included, so three failures add 90 seconds.
        /// </summary>
        private void WebServiceUpdate()
        {
            try
            {
                bool didWebServiceUpdate = false;
                int retryAttempts = 3;

                while (didWebServiceUpdate == false && retryAttempts > 0)
                {
                    // Apostrophes are stripped, line breaks become " | " and " END." is appended;
                    // Result goes along as the overall outcome.
                    var myWebReturn = IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", Result, webReference);
                    didWebServiceUpdate = myWebReturn.Item1;

                    LoggingCol(myWebReturn.Item2);

                    retryAttempts--;
                    if (didWebServiceUpdate == false) Thread.Sleep(30000);
                }

                // SUCCESS or FAILED comes from replacing the text of Result's string form.
                Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace(@"True", @"SUCCESS").Replace(@"False", @"FAILED check log"), true, false);

                // The success title is set first and overwritten when Result is false.
                this.Text = Application.ProductName + " - Update completed successfully!";
                if (Result == false)
                {
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    this.Text = "Belrito - Update completed with ERRORS!";
                }
            }
            catch (Exception)
            {
                // Any exception while reporting ends the application instead of leaving the form
                // open.
                Application.Exit();
                this.Close();
            }
        }
        /// <summary>
        /// eventStr and messageStr are joined with a timestamp for the text box and the file;
        /// success false marks the file line, adds to errorMessages and clears Result; returnToDash
        /// adds a shortened copy to returnMessage.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            // The whole text is reassigned on each call; the caret is then moved to the end and
            // scrolled into view so the newest line shows.
            this.textBoxDetails.Text = this.textBoxDetails.Text + DateTime.Now + @" - " + eventStr + @": " + messageStr + Environment.NewLine;
            this.textBoxDetails.SelectionStart = this.textBoxDetails.TextLength;
            this.textBoxDetails.ScrollToCaret();
            this.Refresh();

            //Logging to specific file if applicable
            try
            {
                // Any failure creating or writing the file is swallowed, so the text box line
                // stays and the returnMessage and Result updates below still happen.
                string logFilePath = Application.StartupPath + @"\CalneLia.log";

                //Log file creation if it doesn't exist
                if (!File.Exists(logFilePath))
                {
                    // A new file gets the header; the entry is then appended, marked and collected
                    // like any other.
                    using (StreamWriter sw = File.CreateText(logFilePath))
                    {
                        sw.WriteLine(DateTime.Now + @" - Log started");
                    }
                }
                using (StreamWriter sw = File.AppendText(logFilePath))
                {
                    if (success)
                    {
                        sw.WriteLine(DateTime.Now + @" - " + eventStr + @": " + messageStr);
                    }
                    else
                    {
                        sw.WriteLine(DateTime.Now + @" - " + eventStr + @": " + @"***FAILED*** " + messageStr);
                        errorMessages = errorMessages + Environment.NewLine + "-------------------------------------" + DateTime.Now + @" - " + eventStr + @": " + @"***FAILED*** " + messageStr;
                    }
                }
            }
            catch
            {
                //silent failure
            }

            if (returnToDash)
            {
                // Messages over 201 characters are cut to 200 plus "...", so a 300-character
                // message becomes 203; one of exactly 201 is kept whole.
                if (messageStr.Length > 201)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
                returnMessage = returnMessage + eventStr + @": " + messageStr + @" | ";

                // The collected text is capped at 3980 characters by dropping the end, so
                // dashboard entries added after the cap is reached are lost.
                if (returnMessage.Length > 3980) returnMessage = returnMessage.Substring(0, 3980);
            }

            // Result never returns to true once set false, so the outcome reflects every entry
            // logged.
            if (!success)
            {
                Result = false;
            }
        }
        /// <summary>
        /// Replays a helper's entries through Logging in order and repaints after each, so progress
        /// shows while Load blocks.
        /// </summary>
        private void LoggingCol(LoggingObjCollection loggingCol)
        {
            foreach (LoggingObj obj in loggingCol)
            {
                Logging(obj.EventStr, obj.MessageStr, obj.Success, obj.ReturnToDash);
                this.Refresh();
            }
        }
        
    }
}
