/*
 * End-to-end tests that reset a practice environment, run DorneRia.exe under mono with stub
 * commands first on PATH, and check its log, the journals the stubs write, the registry and the
 * database. Update resets the environment, deletes the old log, applies an optional change, then
 * starts the run; Run also waits for the exit and returns the log. The remaining helpers read
 * journals, edit the release config and set registry values before a run.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using static CalneLia_Common.Common;

namespace DorneRia.Tests
{
    // Runs DorneRia.exe on the practice server of stubs/practice-server.sh; one class, so no runs overlap.
    public class UpdateRunTests
    {
        /// <summary>
        /// BaseDirectory may end in a slash; trimming and re-adding one gives exactly one before
        /// file names.
        /// </summary>
        private static readonly string App = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        private static readonly string Root = Path.GetTempPath() + "belrito-tests/";
        private static readonly string Stubs = Path.GetFullPath(App + "../../../../../stubs");

        private static Process Start(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = App };
            // The stub folder goes first on PATH so its sc is found before any other. SC_STATE
            // points at the folder under Root whose journal and per-service files the tests read
            // and delete.
            info.EnvironmentVariables["PATH"] = Stubs + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["SC_STATE"] = Root + "sc";
            return Process.Start(info);
        }

        private static Process Update(string args, Action change)
        {
            // The reset finishes before the log is deleted and the change applied, so the reset
            // cannot undo the change.
            Start("bash", $"\"{Stubs}/practice-server.sh\" \"{App}\" \"{Root}\"").WaitForExit();
            File.Delete(App + "CalneLia.log");
            change?.Invoke();
            return Start("mono", "DorneRia.exe " + args);
        }

        private static string Run(string args = "", Action change = null)
        {
            using (var update = Update(args, change))
            {
                // A run still open after 240 s fails the test, because a run without showui must
                // exit by itself.
                Assert.True(update.WaitForExit(240000), "the hidden run did not end by itself");
            }
            return File.ReadAllText(App + "CalneLia.log");
        }

        private static string Read(string path) => File.ReadAllText(Root + path);

        private static void Edit(string from, string to) => File.WriteAllText(App + "Belrito_EDT.xml", File.ReadAllText(App + "Belrito_EDT.xml").Replace(from, to));

        /// <summary>
        /// Lines starting with "st" are the start and stop calls; queries are dropped.
        /// </summary>
        private static string[] ServiceCalls() => Read("sc/journal").Split('\n').Where(l => l.StartsWith("st")).ToArray();

        private static void SetEvmeria(string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evmeria"))
            {
                // A null value deletes the named value, which throws if it does not exist.
                if (value == null) key.DeleteValue(name); else key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Queries as sa through executeSQLwithResult and joins each row's entry text with "; ".
        /// </summary>
        private static string Rows(string sql)
            => string.Join("; ", executeSQLwithResult(@"Data Source=.\APOLLOMED;Initial Catalog=Evmeria;User ID=sa;Password=test", new SqlCommand(sql), "").Select(e => e.MessageStr));

        [Fact]
        public void HiddenRunEndsByItselfAndReportsItsOutcome()
        {
            string log = Run();
            foreach (string entry in new[] { "NatCode: A12345", "ClinSysID: 10", "ClinSysName: IM1", "UserName: ", "MachineName: ", "SessionID: ", "RanAsAdmin: True", "Version: Live release", "Report accepted", "result = SUCCESS" })
                Assert.Contains(entry, log);
            // The report line holds tab-separated NatCode, ClinSysID, version text, message and
            // result, and must end in true.
            Assert.Matches(@"^A12345\t10\t1\.0\.0\.0 - IM Belrito update\tNatCode: A12345 \| .* END\.\ttrue\n$", Read("keydelivery.journal"));
        }

        [Fact]
        public void ShowUIRunStaysOpen()
        {
            using (var update = Update("showui", null))
            {
                // Waits up to 240 s for the report, then expects the process to still be running 3
                // s later.
                for (int i = 0; i < 240 && !File.Exists(Root + "keydelivery.journal"); i++) Thread.Sleep(1000);
                Assert.False(update.WaitForExit(3000));
                update.Kill();
            }
        }

        [Fact]
        public void MissingNatCodeIsMarkedFailedAndListedUnderTheErrors()
        {
            string log = Run("", () => SetEvmeria("NatCode", null));
            // The second log line carries the NatCode failure, and the same text is repeated after
            // the errors heading.
            Assert.EndsWith(" - NatCode: ***FAILED*** not found", log.Split('\n')[1]);
            Assert.Contains("NatCode: ***FAILED*** not found", log.Substring(log.IndexOf("ERRORS listed above")));
        }

        [Fact]
        public void RunWithoutConfigFailsAndStillReports()
        {
            string log = Run("", () => File.Delete(App + "Belrito_EDT.xml"));
            Assert.Contains("ConfigXml: ***FAILED*** No root elements were found in the config", log);
            Assert.EndsWith("\tfalse\n", Read("keydelivery.journal"));
        }

        [Fact]
        public void OtherReleaseVersionSkipsEveryStep()
        {
            Assert.Contains("Live release is 2.0.0.0, this is 1.0.0.0: update skipped", Run("", () => Edit("1.0.0.0", "2.0.0.0")));
            // No sc journal at all means no service was touched.
            Assert.False(File.Exists(Root + "sc/journal"));
        }

        [Fact]
        public void QATeamTakesTheQARelease()
        {
            Assert.Contains("Version: QA release 1.0.0.0", Run("qateam"));
        }

        [Fact]
        public void OtherClinicalSystemIsRefusedAndItsServicesStartAgain()
        {
            Assert.Contains("***FAILED*** ERROR: System is unknown - cannot run the IM1 Belrito update", Run("", () => SetEvmeria("ClinSysID", "3")));
            Assert.Equal(new[] { "start EvmeriaRegulator", "start EvmeriaDataCollection", "start EvmeriaGuardian" }, ServiceCalls());
        }

        [Fact]
        public void VersionRuleTakesOnlyTheWantedReleaseOfThisVersion()
        {
            var config = XDocument.Parse("<Config><Release Type='live' Version='1.0.0.0' /><Release Type='QA' Version='0.9' /></Config>");
            // Type matching ignores case and the result keeps the config's spelling. A QA release
            // of another version gives an empty type with a successful entry, and no release gives
            // a failed one.
            Assert.Equal("live", checkVersion("1.0.0.0", config, false).Item1);
            var other = checkVersion("1.0.0.0", config, true);
            Assert.True(other.Item1 == "" && other.Item2.Single().Success);
            var none = checkVersion("1.0.0.0", XDocument.Parse("<Config />"), true);
            Assert.True(none.Item1 == "" && !none.Item2.Single().Success);
        }

        [Fact]
        public void IM1RunRestartsServicesInOrderAndSetsMaxConnections()
        {
            string log = Run();
            // PostgreSQL restart, SQL Server start, the TCP restart, then the services stopped and
            // started around the update.
            Assert.Equal(new[] { "stop postgresql-x64-13", "start postgresql-x64-13", "start MSSQL$APOLLOMED", "stop EvmeriaRegulator", "stop MSSQL$APOLLOMED", "start MSSQL$APOLLOMED",
                "stop EvmeriaDataCollection", "stop EvmeriaGuardian", "start EvmeriaRegulator", "start EvmeriaDataCollection", "start EvmeriaGuardian" }, ServiceCalls());
            Assert.Equal("listen_addresses = '*'\nmax_connections = 200\nshared_buffers = 128MB\n", Read("pgdata/postgresql.conf"));
            Assert.Contains("Service EvmeriaRegulator: query: RUNNING", log);
            Assert.Contains("A3Status: Active", log);
        }

        [Fact]
        public void MissingRegulatorServiceFailsAtOnce()
        {
            string log = Run("", () => File.Delete(Root + "sc/EvmeriaRegulator"));
            // Four failed entries and four sc calls show that each of the four service steps
            // failed at once, without polling.
            Assert.Equal(4, log.Split('\n').Count(l => !l.StartsWith("-") && l.Contains("EvmeriaRegulator: ***FAILED*** [SC] OpenService FAILED 1060")));
            Assert.Equal(4, Read("sc/journal").Split('\n').Count(l => l.EndsWith("EvmeriaRegulator")));
        }

        [Fact]
        public void IM1RunUpdatesTheDatabaseAsSa()
        {
            string log = Run(), journal = Read("sql.journal");
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL15.APOLLOMED\MSSQLServer\SuperSocketNetLib\Tcp", "Enabled", null));
            Assert.Contains("SQL Login: Logged in with sa", log);
            // The sa password must not appear in the log.
            Assert.DoesNotContain("Pr4ctice!", log);
            Assert.Contains("RUNINHOUR: Name = RUNINHOUR, Value = 1", log);
            Assert.Contains("DirSize: " + Root + "source: 1 files, 10 bytes", log);
            Assert.Equal("Name = POLLINTERVAL, Value = 60; Name = RUNINHOUR, Value = 3; Name = DIRECTORY, Value = " + Root + "source; Name = RELEASE, Value = IM1",
                Rows("SELECT Name, Value FROM SourceConfig"));
            Assert.Equal("RunInHour = 2; RunInHour = 2", Rows("SELECT RunInHour FROM Metrics"));
            Assert.Contains("@NatCode = @NatCode\t{\"NatCode\": \"A12345\"}", journal);
            // The SQL journal must show the procedure, login, user and role statements in this
            // order.
            Assert.Matches("CREATE PROCEDURE dbo.Evmeria_Source.*\n.*ALTER PROC.*\n.*\n.*CREATE LOGIN.*\n.*CREATE USER.*\n.*ALTER USER.*\n.*sp_addrolemember.*\n.*\n.*PROCEDURE dbo.Evmeria_Log", journal);
        }

        [Fact]
        public void RefusedStatementFailsTheRun()
        {
            Assert.Contains("IM1Release: ***FAILED*** no such table: NoSuchTable", Run("", () => Edit("UPDATE SourceConfig", "UPDATE NoSuchTable")));
        }

        [Fact]
        public void IM1RunReplacesServiceFilesAndRegulatorSettings()
        {
            string log = Run();
            Assert.Equal("adc\nguardian\n", Read("DataCollection/EvmeriaDataCollection.exe") + Read("Guardian/EvmeriaGuardian.exe"));
            // The Guardian service is stopped before its files are copied.
            Assert.True(log.IndexOf("Service EvmeriaGuardian: stop") < log.IndexOf("Copied EvmeriaGuardian.exe"));
            // Existing keys keep their place and NatCode comes last.
            Assert.Equal(new[] { "AWSBucket=evmeria-uploads", "Region=eu-west-2", "AWSRegion=eu-west-1", "NatCode=A12345" },
                XDocument.Parse(Read("Regulator/EvmeriaRegulator.exe.config")).Descendants("add").Select(e => e.Attribute("key").Value + "=" + e.Attribute("value").Value));
        }

        [Fact]
        public void MissingDownloadFailsTheRun()
        {
            Assert.Contains("Download: ***FAILED***", Run("", () => File.Delete(Root + "files/EvmeriaGuardian.exe")));
        }
    }
}
