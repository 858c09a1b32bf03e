/*
 * Runs the separate steps of an update on a Windows machine. It reads identity values from the
 * registry and picks the wanted release from an XML config. It reports the outcome to a SOAP
 * service and stops and starts Windows services through sc. It also edits PostgreSQL and SQL
 * Server settings, runs SQL and copies downloaded service files. Almost every public step goes
 * through Step, which gives it a fresh LoggingObjCollection and turns any exception into a failed
 * entry holding the exception message, so callers get a value plus its log instead of a throw. The
 * config-driven steps all read the Release element chosen by Release. Downloads land in the folder
 * CopyDownloads later reads from, so downloadFiles with an empty folder has to run before
 * evmeriaADC and evmeriaGuardian.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using DorneRia.IMKeyDeliveryN3;

namespace CalneLia_Common
{
    /// <summary>
    /// The update steps. Each member catches its own exceptions and hands back what it did as log entries.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Every registry path here is relative to HKEY_LOCAL_MACHINE, because the readers open
        /// them under Registry.LocalMachine.
        /// </summary>
        private const string EvmeriaKey = @"SOFTWARE\Evmeria";
        private const string PostgresKey = @"SOFTWARE\PostgreSQL\Services";
        /// <summary>
        /// Ends with a backslash so that an instance ID or "Instance Names" can be appended
        /// directly.
        /// </summary>
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\";

        /// <summary>
        /// One immutable log entry. The constructor stores ReturnToDash as given; only
        /// LoggingObjCollection.Log forces it on for failures.
        /// </summary>
        public class LoggingObj
        {
            public LoggingObj(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                EventStr = eventStr;
                MessageStr = messageStr;
                Success = success;
                ReturnToDash = returnToDash;
            }

            public string EventStr { get; }
            public string MessageStr { get; }
            public bool Success { get; }
            public bool ReturnToDash { get; }
        }

        public class LoggingObjCollection : List<LoggingObj>
        {
            /// <summary>
            /// Returns the same collection so calls can be chained or returned directly, as Step's
            /// catch does. A failed entry always gets ReturnToDash true; for example, Log("X", "m",
            /// false, false) stores ReturnToDash = true.
            /// </summary>
            public LoggingObjCollection Log(string eventStr, string messageStr, bool success = true, bool returnToDash = false)
            {
                Add(new LoggingObj(eventStr, messageStr, success, returnToDash || !success));
                return this;
            }
        }

        /// <summary>
        /// This overload is for steps with no result: it wraps the action in a Func returning 0 and
        /// keeps only the log, dropping the dummy value.
        /// </summary>
        private static LoggingObjCollection Step(string eventStr, Action<LoggingObjCollection> step) => Step(eventStr, 0, log => { step(log); return 0; }).Item2;

        /// <summary>
        /// Runs step with a fresh log and returns its result together with that log. If step
        /// throws, the entries it logged before the throw are kept, a failed entry with the
        /// exception message is appended, and failed is returned in place of the result.
        /// </summary>
        private static Tuple<T, LoggingObjCollection> Step<T>(string eventStr, T failed, Func<LoggingObjCollection, T> step)
        {
            var log = new LoggingObjCollection();
            try
            {
                return Tuple.Create(step(log), log);
            }
            catch (Exception ex)
            {
                return Tuple.Create(failed, log.Log(eventStr, ex.Message, false));
            }
        }

        /// <summary>
        /// Returns null when the key or the value is missing. Any other value is turned into its
        /// string form, so a DWORD value reads as its decimal text.
        /// </summary>
        private static string ReadRegistry(string key, string name)
        {
            using (var subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return subKey?.GetValue(name)?.ToString();
            }
        }

        /// <summary>
        /// Shared shape for single-value steps. A null read logs "not found" as failed and yields
        /// "unknown". A non-null value is logged as a success with the caller's returnToDash. An
        /// exception in read also yields "unknown", with a failed entry.
        /// </summary>
        private static Tuple<string, LoggingObjCollection> Identity(string eventStr, bool returnToDash, Func<string> read) => Step(eventStr, "unknown", log =>
        {
            string value = read();
            log.Log(eventStr, value ?? "not found", value != null, returnToDash);
            return value ?? "unknown";
        });

        public static void removeLogFile(string path)
        {
            // File.Delete does nothing when the file is absent, so only other errors reach the
            // empty catch.
            try { File.Delete(path + @"\CalneLia.log"); } catch { } // a log that cannot be removed is appended to
        }

        public static Tuple<string, LoggingObjCollection> getNatCode() => Identity("NatCode", true, () => ReadRegistry(EvmeriaKey, "NatCode"));

        /// <summary>
        /// A missing value or non-numeric text fails the entry. Because TryParse leaves id at 0,
        /// the step then returns 0, the same value returned when an exception is caught.
        /// </summary>
        public static Tuple<int, LoggingObjCollection> getClinSysID() => Step("ClinSysID", 0, log =>
        {
            bool found = int.TryParse(ReadRegistry(EvmeriaKey, "ClinSysID"), out int id);
            log.Log("ClinSysID", found ? id.ToString() : "missing or not a number", found, true);
            return id;
        });

        /// <summary>
        /// Only ID 10 is known, named IM1. Every other ID, including the 0 that getClinSysID
        /// returns on failure, yields "unknown", which is non-null and so is logged as a successful
        /// entry with ReturnToDash true.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID) => Identity("ClinSysName", true, () => clinSysID == 10 ? "IM1" : "unknown");

        public static Tuple<string, LoggingObjCollection> getUserName() => Identity("UserName", false, () => WindowsIdentity.GetCurrent().Name);

        public static Tuple<string, LoggingObjCollection> getMachineName() => Identity("MachineName", false, () => Environment.MachineName);

        public static Tuple<string, LoggingObjCollection> LogLMISessionID() => Identity("SessionID", false, () => Process.GetCurrentProcess().SessionId.ToString());

        /// <summary>
        /// A non-administrator run is logged as a failed entry, so ReturnToDash becomes true. No
        /// exception is raised and false is returned.
        /// </summary>
        public static Tuple<bool, LoggingObjCollection> ranAsAdmin() => Step("RanAsAdmin", false, log =>
        {
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            log.Log("RanAsAdmin", admin.ToString(), admin);
            return admin;
        });

        /// <summary>
        /// Loads &lt;StartupPath&gt;\&lt;productName&gt;_&lt;configName&gt;.xml; for example,
        /// product A and config B give A_B.xml. On failure, an empty XDocument with no root element
        /// comes back next to the failed entry.
        /// </summary>
        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string productName, string configName) => Step("ConfigXml", new XDocument(), log =>
        {
            string path = Application.StartupPath + @"\" + productName + "_" + configName + ".xml";
            var config = XDocument.Load(path);
            log.Log("ConfigXml", "Read " + path);
            return config;
        });

        /// <summary>
        /// Finds the first Release whose Type attribute equals type ignoring case, so "live"
        /// matches "Live". When none matches, it returns a detached empty Release, so attribute and
        /// element reads on it give null or nothing instead of throwing.
        /// </summary>
        private static XElement Release(XDocument config, string type) => config.Root.Elements("Release").FirstOrDefault(r => string.Equals((string)r.Attribute("Type"), type, StringComparison.OrdinalIgnoreCase))
            ?? new XElement("Release");

        public static Tuple<string, LoggingObjCollection> checkVersion(string version, XDocument config, bool qa)
        {
            string type = qa ? "QA" : "Live";
            var release = Release(config, type);
            string releaseVersion = (string)release.Attribute("Version");
            if (releaseVersion == null) return Tuple.Create("", new LoggingObjCollection().Log("Version", "No " + type + " release in the config", false));
            if (releaseVersion != version) return Tuple.Create("", new LoggingObjCollection().Log("Version", type + " release is " + releaseVersion + ", this is " + version + ": update skipped", true, true));
            // The returned type keeps the config's own spelling, e.g. "live" rather than "Live".
            return Tuple.Create((string)release.Attribute("Type"), new LoggingObjCollection().Log("Version", type + " release " + version, true, true));
        }

        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string type) => Step("WebReference", "", log =>
        {
            // An absent WebReference gives an empty string, which IMKeyDeliverySuccess does not
            // accept as a URI, so the proxy's default URL stays in use.
            string url = (string)Release(config, type).Attribute("WebReference") ?? "";
            log.Log("WebReference", url == "" ? "none, the settings' URL is used" : url);
            return url;
        });

        /// <summary>
        /// The service's boolean reply decides success, so a refusal is a failed entry. A transport
        /// or SOAP error becomes a failed entry with the exception message, and both cases return
        /// false.
        /// </summary>
        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string webReference) => Step("IMKeyDelivery", false, log =>
        {
            using (var service = new IMKeyDeliveryService())
            {
                // Only an absolute, well-formed URI replaces the URL set by the proxy's
                // constructor; empty or relative values are ignored.
                if (Uri.IsWellFormedUriString(webReference, UriKind.Absolute)) service.Url = webReference;
                bool accepted = service.IMKeyDeliverySuccess(natCode, clinSysID, installerVersion, message, result);
                log.Log("IMKeyDelivery", "Report " + (accepted ? "accepted" : "refused") + " by " + service.Url, accepted);
                return accepted;
            }
        });

        /// <summary>
        /// Runs sc with the verb and the quoted service name and parses the first output line
        /// containing STATE. The fourth whitespace-separated token is the state word, e.g. "STATE :
        /// &lt;code&gt; RUNNING" gives RUNNING. When there is no such line, the result is UNKNOWN.
        /// </summary>
        private static string ServiceState(string verb, string name)
        {
            var info = new ProcessStartInfo("sc", verb + " \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so sc cannot block on a
                // full pipe while this process waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output containing 1060 is thrown with the trimmed output as its message. The
                // calling Step turns it into a failed entry, so that case fails without any
                // polling.
                if (output.Contains("1060")) throw new Exception(output.Trim());
                string line = output.Split('\n').FirstOrDefault(l => l.Contains("STATE"));
                return line == null ? "UNKNOWN" : line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[3];
            }
        }

        // Sends verb once, then queries every 5 s, retries more times, until the state is wanted (null:
        // no longer pending); the entry fails unless the state is required.
        private static LoggingObjCollection ServiceStep(string verb, string name, int retries, string wanted, string required) => Step("Service " + name, log =>
        {
            // For start and stop, the command's own output is only checked for 1060; the state
            // always comes from a separate query.
            if (verb != "query") ServiceState(verb, name);
            string state = ServiceState("query", name);
            // At most retries extra queries are made, 5 s apart, so 3 retries wait at most 15 s
            // after the first query.
            for (int i = 0; i < retries && (wanted == null ? state.EndsWith("PENDING") : state != wanted); i++)
            {
                Thread.Sleep(5000);
                state = ServiceState("query", name);
            }
            // With required null the entry always succeeds, so checkServiceStatus only reports the
            // state reached.
            log.Log("Service " + name, verb + ": " + state, required == null || state == required);
        });

        public static LoggingObjCollection StartService(string name, int retries) => ServiceStep("start", name, retries, "RUNNING", "RUNNING");

        public static LoggingObjCollection StopService(string name, int retries) => ServiceStep("stop", name, retries, "STOPPED", "STOPPED");

        public static LoggingObjCollection checkServiceStatus(string name, int retries) => ServiceStep("query", name, retries, null, null);

        /// <summary>
        /// Waits like checkServiceStatus for a non-pending state, but fails the entry unless the
        /// service ends RUNNING.
        /// </summary>
        public static LoggingObjCollection checkServiceStatusFinal(string name, int retries) => ServiceStep("query", name, retries, null, "RUNNING");

        /// <summary>
        /// Takes the first subkey under the PostgreSQL services key as the service name. A missing
        /// key or a key with no subkeys throws, and the caller's Step turns that into a failed
        /// entry.
        /// </summary>
        private static string PostgresService()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(PostgresKey))
            {
                return services.GetSubKeyNames().First();
            }
        }

        /// <summary>
        /// Stops, then starts, with 3 retries each, merging both logs. A failed stop does not
        /// prevent the start, because each service step catches its own exceptions.
        /// </summary>
        public static LoggingObjCollection restartPostGres() => Step("PostgreSQL", log =>
        {
            string name = PostgresService();
            log.AddRange(StopService(name, 3));
            log.AddRange(StartService(name, 3));
        });

        public static LoggingObjCollection updatePostgresqlConf() => Step("postgresql.conf", log =>
        {
            // The data directory comes from that service's "Data Directory" registry value.
            string file = ReadRegistry(PostgresKey + @"\" + PostgresService(), "Data Directory") + @"\postgresql.conf";
            var lines = File.ReadAllLines(file).ToList();
            // Leading spaces, tabs and # are ignored when matching, so a commented line such as
            // "#max_connections = 100" is replaced by an active setting. With no such line, the
            // setting is appended at the end.
            int index = lines.FindIndex(l => l.TrimStart(' ', '\t', '#').StartsWith("max_connections"));
            if (index < 0) lines.Add("max_connections = 200");
            else lines[index] = "max_connections = 200";
            File.WriteAllLines(file, lines);
            log.Log("postgresql.conf", "max_connections = 200 in " + file);
        });

        /// <summary>
        /// Logs the A3Status registry value, or a failed "not found" entry, and keeps only the log.
        /// </summary>
        public static LoggingObjCollection checkA3Status() => Identity("A3Status", false, () => ReadRegistry(EvmeriaKey, "A3Status")).Item2;

        /// <summary>
        /// Maps the instance name to its instance ID through the Instance Names\SQL key, then opens
        /// that instance's Tcp protocol key writable. The machine argument only appears in the log
        /// text.
        /// </summary>
        public static LoggingObjCollection EnableSqlServerTcp(string machine, string instance) => Step("SQL Server TCP", log =>
        {
            string id = ReadRegistry(SqlServerKey + @"Instance Names\SQL", instance);
            using (var tcp = Registry.LocalMachine.OpenSubKey(SqlServerKey + id + @"\MSSQLServer\SuperSocketNetLib\Tcp", true))
            {
                // A missing Enabled value counts as not enabled, so it is written and the service
                // restarted.
                bool changed = tcp.GetValue("Enabled")?.ToString() != "1";
                tcp.SetValue("Enabled", 1);
                log.Log("SQL Server TCP", "TCP of " + machine + @"\" + instance + (changed ? " enabled" : " already enabled"));
                // Returning early skips the restart of MSSQL$<instance> when TCP was already
                // enabled.
                if (!changed) return;
            }
            log.AddRange(StopService("MSSQL$" + instance, 3));
            log.AddRange(StartService("MSSQL$" + instance, 3));
        });

        /// <summary>
        /// Tries Windows authentication first, then sa with the SAPassword registry value, or an
        /// empty password when that value is absent. Both use the same local data source and
        /// catalog. The first connection that opens returns its connection string; if both fail,
        /// the string is empty.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> checkSQLLogin()
        {
            var log = new LoggingObjCollection();
            var windows = new SqlConnectionStringBuilder(@"Data Source=.\APOLLOMED;Initial Catalog=Evmeria") { IntegratedSecurity = true };
            var sa = new SqlConnectionStringBuilder(windows.ConnectionString) { IntegratedSecurity = false, UserID = "sa", Password = ReadRegistry(EvmeriaKey, "SAPassword") ?? "" };
            foreach (var login in new[] { windows, sa })
            {
                string name = login == windows ? "Windows authentication" : "sa";
                try
                {
                    using (var connection = new SqlConnection(login.ConnectionString)) connection.Open();
                    log.Log("SQL Login", "Logged in with " + name);
                    return Tuple.Create(login.ConnectionString, log);
                }
                catch (Exception ex)
                {
                    // A failed Windows login is logged as a success, so only a failed sa login
                    // counts as an error. Exceptions are caught here rather than by Step so the
                    // loop can go on to sa.
                    log.Log("SQL Login", name + " failed: " + ex.Message, login == windows);
                }
            }
            return Tuple.Create("", log);
        }

        /// <summary>
        /// Opens a new connection per call, attaches it to the command and disposes it when run
        /// returns, so any reader must be consumed inside run.
        /// </summary>
        private static T Run<T>(string connectionString, SqlCommand command, Func<SqlCommand, T> run)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                command.Connection = connection;
                return run(command);
            }
        }

        public static LoggingObjCollection executeSQL(string connectionString, SqlCommand command, string name, int retries)
        {
            // The log holds exactly one entry, either the row count or the failure, which is why
            // log[0] decides a retry.
            var log = Step(name, step => step.Log(name, Run(connectionString, command, c => c.ExecuteNonQuery()) + " rows affected"));
            // When the attempt failed and retries is above 0, the same command runs again and only
            // the last attempt's log is returned. For example, retries 2 allows three attempts,
            // with no delay between them.
            return log[0].Success || retries == 0 ? log : executeSQL(connectionString, command, name, retries - 1);
        }

        /// <summary>
        /// Logs one entry per row, each column as "name = value" joined by commas, e.g. "Name = X,
        /// Value = 1". An empty result logs nothing.
        /// </summary>
        public static LoggingObjCollection executeSQLwithResult(string connectionString, SqlCommand command, string name) => Step(name, log => Run(connectionString, command, c =>
        {
            using (var reader = c.ExecuteReader())
            {
                while (reader.Read())
                    log.Log(name, string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + " = " + reader[i])));
            }
            return 0;
        }));

        public static Tuple<string, LoggingObjCollection> executeSQLwithResultSetSourceConfigDirValue(string connectionString, SqlCommand command, string name) => Step(name, "NotSet", log =>
        {
            // No row gives null, so a failed "no value" entry and NotSet are returned. A database
            // NULL comes back as DBNull, whose text is empty, so it is logged as a success with an
            // empty value.
            string value = Run(connectionString, command, c => c.ExecuteScalar())?.ToString();
            log.Log(name, value ?? "no value", value != null);
            return value ?? "NotSet";
        });

        private static SqlCommand Sql(string text, params object[] namesAndValues)
        {
            var command = new SqlCommand(text);
            for (int i = 0; i < namesAndValues.Length; i += 2)
                command.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1]);
            return command;
        }

        /// <summary>
        /// Value and Name are sent as parameters; table becomes part of the statement text.
        /// </summary>
        private static SqlCommand SetValue(string table, string name, string value) => Sql("UPDATE " + table + " SET Value = @Value WHERE Name = @Name", "@Value", value, "@Name", name);

        /// <summary>
        /// Creates the procedure only when OBJECT_ID finds nothing, so repeated runs leave an
        /// existing one in place. Single quotes in the definition are doubled because it is
        /// embedded in an EXEC string literal.
        /// </summary>
        private static SqlCommand CreateProcedureIfMissing(string procedure, string definition) => Sql("IF OBJECT_ID('" + procedure + "') IS NULL EXEC('CREATE PROCEDURE " + procedure + " " + definition.Replace("'", "''") + "')");

        private const string SourceManagerConfiguration = "dbo.Evmeria_SourceManager_Configuration";
        private const string SourceManagerDefinition = "@NatCode nvarchar(50) AS UPDATE SourceConfig SET Value = @NatCode WHERE Name = 'NATCODE'";
        /// <summary>
        /// Bracketed so the name with a backslash can stand as an identifier in CREATE LOGIN and
        /// CREATE USER text; the existence checks pass the plain name as a parameter.
        /// </summary>
        private const string SystemLogin = @"[NT AUTHORITY\SYSTEM]";

        /// <summary>
        /// The password is read from the registry when the command is built. It is passed as a
        /// parameter and quoted into the dynamic ALTER LOGIN text by QUOTENAME on the server. The
        /// same batch also enables the login.
        /// </summary>
        public static SqlCommand SQL_IM1_Reset_SA_Password() => Sql("DECLARE @sql nvarchar(max) = N'ALTER LOGIN sa WITH PASSWORD = ' + QUOTENAME(@Password, '''') + N'; ALTER LOGIN sa ENABLE'; EXEC (@sql)",
            "@Password", ReadRegistry(EvmeriaKey, "SAPassword"));

        public static SqlCommand SQL_IM1_Reset_Poll_Interval() => SetValue("SourceConfig", "POLLINTERVAL", "60");

        /// <summary>
        /// There is no WHERE clause, so every row of Metrics gets RunInHour 2.
        /// </summary>
        public static SqlCommand SQL_IM1_UpdateMetrics_RunInHour() => Sql("UPDATE Metrics SET RunInHour = @RunInHour", "@RunInHour", 2);

        public static SqlCommand SQL_IM1_GetSourceConfigValues_RUNINHOUR() => Sql("SELECT Name, Value FROM SourceConfig WHERE Name = @Name", "@Name", "RUNINHOUR");

        public static SqlCommand SQL_IM1_GetSourceConfigValue_DIRECTORY() => Sql("SELECT Value FROM SourceConfig WHERE Name = @Name", "@Name", "DIRECTORY");

        /// <summary>
        /// CREATE goes through CreateProcedureIfMissing and is skipped when the procedure exists.
        /// Any other verb, such as ALTER, is placed straight before PROCEDURE and runs
        /// unconditionally.
        /// </summary>
        public static SqlCommand SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration(string verb) => verb == "CREATE" ? CreateProcedureIfMissing(SourceManagerConfiguration, SourceManagerDefinition)
            : Sql(verb + " PROCEDURE " + SourceManagerConfiguration + " " + SourceManagerDefinition);

        public static SqlCommand SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(string natCode) => Sql("EXEC " + SourceManagerConfiguration + " @NatCode = @NatCode", "@NatCode", natCode);

        /// <summary>
        /// Each of these creates the login or user only when SUSER_ID or USER_ID finds none, so
        /// both can run more than once.
        /// </summary>
        public static SqlCommand SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM() => Sql("IF SUSER_ID(@Login) IS NULL CREATE LOGIN " + SystemLogin + " FROM WINDOWS", "@Login", @"NT AUTHORITY\SYSTEM");

        public static SqlCommand SQL_IM1_CreateUser_NTAUTHORITYSYSTEM() => Sql("IF USER_ID(@User) IS NULL CREATE USER " + SystemLogin + " FOR LOGIN " + SystemLogin, "@User", @"NT AUTHORITY\SYSTEM");

        public static SqlCommand SQL_IM1_AlterUser_NTAUTHORITYSYSTEM() => Sql("ALTER USER " + SystemLogin + " WITH DEFAULT_SCHEMA = dbo");

        public static SqlCommand SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM() => Sql("EXEC sp_addrolemember @Role, @Member", "@Role", "db_owner", "@Member", @"NT AUTHORITY\SYSTEM");

        /// <summary>
        /// The local time is formatted when the command is built and stored as text through the
        /// Value parameter.
        /// </summary>
        public static SqlCommand SQL_IM1_UpdateRegulatorConfigTable() => SetValue("RegulatorConfig", "LASTUPDATE", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        public static SqlCommand SQL_IM1_CREATE_PROCEDURE_Evmeria_LogInsertExtendedV1_1() => CreateProcedureIfMissing("dbo.Evmeria_LogInsertExtendedV1_1",
            "@Source nvarchar(100), @Message nvarchar(max) AS INSERT INTO EvmeriaLog (LogTime, Source, Message) VALUES (GETDATE(), @Source, @Message)");

        public static LoggingObjCollection runCustomSQLFromXML(XDocument config, string type, string connectionString, int clinSysID) => Step("CustomSQL", log =>
        {
            // Takes each SQL element of the chosen release whose ClinSysID attribute equals the ID
            // as text, e.g. "10" for 10, in document order. Elements without the attribute never
            // match.
            foreach (var sql in Release(config, type).Elements("SQL").Where(e => (string)e.Attribute("ClinSysID") == clinSysID.ToString()))
                log.AddRange(executeSQL(connectionString, new SqlCommand(sql.Value), "CustomSQL " + (string)sql.Attribute("Name"), 0));
        });

        public static LoggingObjCollection setSourceConfigValues(XDocument config, string type, string connectionString) => Step("SourceConfig", log =>
        {
            foreach (var setting in Release(config, type).Elements("SourceConfig"))
            {
                string name = (string)setting.Attribute("Name");
                // A name with no matching row affects zero rows without failing the entry.
                log.AddRange(executeSQL(connectionString, SetValue("SourceConfig", name, (string)setting.Attribute("Value")), "SourceConfig " + name, 0));
            }
        });

        /// <summary>
        /// The type is lower-cased, so "Live" gives &lt;StartupPath&gt;\Downloads\live.
        /// </summary>
        private static string DownloadFolder(string type) => Application.StartupPath + @"\Downloads\" + type.ToLower();

        /// <summary>
        /// Uses the folder of the service's ImagePath registry value, with quotes trimmed from both
        /// ends.
        /// </summary>
        private static string InstallFolder(string service) => Path.GetDirectoryName(ReadRegistry(@"SYSTEM\CurrentControlSet\Services\" + service, "ImagePath").Trim('"'));

        public static LoggingObjCollection downloadFiles(XDocument config, string type, string folder) => Step("Download", log =>
        {
            // An empty folder means the default folder for type, the one CopyDownloads reads.
            if (folder == "") folder = DownloadFolder(type);
            using (var client = new WebClient())
            {
                foreach (var download in Release(config, type).Elements("Download"))
                {
                    var url = new Uri((string)download.Attribute("Url"));
                    string target = folder + @"\" + (string)download.Attribute("Service");
                    Directory.CreateDirectory(target);
                    // Saves to <folder>\<Service>\<last segment of the URL path>. A failed
                    // download throws out of the loop, so the remaining downloads are skipped and
                    // the step fails.
                    client.DownloadFile(url, target + @"\" + Path.GetFileName(url.LocalPath));
                    log.Log("Download", url + " to " + target);
                }
            }
        });

        /// <summary>
        /// Copies everything downloaded for the service into its install folder, overwriting
        /// same-named files. A missing download folder is logged as a successful no-op.
        /// </summary>
        private static LoggingObjCollection CopyDownloads(string service, string type) => Step(service, log =>
        {
            string source = DownloadFolder(type) + @"\" + service;
            string target = InstallFolder(service);
            if (!Directory.Exists(source)) log.Log(service, "Nothing downloaded for " + service);
            else foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, target + @"\" + Path.GetFileName(file), true);
                log.Log(service, "Copied " + Path.GetFileName(file) + " to " + target);
            }
        });

        public static LoggingObjCollection evmeriaADC(string type) => CopyDownloads("EvmeriaDataCollection", type);

        public static LoggingObjCollection evmeriaGuardian(string type) => CopyDownloads("EvmeriaGuardian", type);

        public static LoggingObjCollection updateRegulatorConfigAWS(XDocument config, string type, string natCode) => Step("RegulatorConfig", log =>
        {
            string file = InstallFolder("EvmeriaRegulator") + @"\EvmeriaRegulator.exe.config";
            var regulator = XDocument.Load(file);
            var appSettings = regulator.Root.Element("appSettings");
            // The NatCode entry is appended after the release's AWS elements, so it overwrites any
            // NatCode the config lists.
            foreach (var aws in Release(config, type).Elements("AWS").Append(new XElement("AWS", new XAttribute("Key", "NatCode"), new XAttribute("Value", natCode))))
            {
                string key = (string)aws.Attribute("Key");
                // Existing keys are matched case-sensitively and keep their position with a new
                // value; keys not found are appended.
                var add = appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
                if (add == null) appSettings.Add(add = new XElement("add", new XAttribute("key", key)));
                add.SetAttributeValue("value", (string)aws.Attribute("Value"));
                log.Log("RegulatorConfig", key + " set in " + file);
            }
            // The file is saved only after all keys are set, so a failure partway leaves it
            // unchanged on disk.
            regulator.Save(file);
        });

        public static LoggingObjCollection checkDirSize(string dir) => Step("DirSize", log =>
        {
            // Counts every file below dir, subfolders included, and sums their lengths in bytes. A
            // missing folder fails the step.
            var files = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories);
            log.Log("DirSize", dir + ": " + files.Length + " files, " + files.Sum(f => f.Length) + " bytes");
        });
    }
}
