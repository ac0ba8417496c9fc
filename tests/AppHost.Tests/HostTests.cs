/*
 * Exercises the host end to end. In-process tests drive AppHost.RunProcess, OnStart and CleanUp
 * against a log in a fresh temp folder and check the lines written. Other tests copy the built exe
 * with its own config, run it as a child process, and read its Logs folder. The rest check config
 * reads, switch parsing, log filtering and pruning, and the installer names. The log and the stop
 * handler are process-wide singletons, so each test first repoints the log through StartLog.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

using EM.Common;
using EM.Common.Logger;
using EM.CallBiz.Priority.Entities;
using Xunit;

#endregion

// The host works through process-wide singletons, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EM.HostSvc.Tests
{
    /// <summary>
    /// RegLog closes the old writer and sets a new LogFile, so each test sees only lines written
    /// after its own StartLog.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Start calls AppHost's OnStart with no arguments, so the service start path runs in this
        /// process without a service controller.
        /// </summary>
        private class ServiceHost : AppHost
        {
            public void Start() { OnStart(new string[0]); }
        }

        [Fact]
        public void ConsoleMode_RunProcessStartsTheEngineAndCleanUpStopsIt()
        {
            // "normal" is not "error", so LOGINF lines such as the engine's are kept and can be
            // asserted.
            string log = StartLog("normal");

            // The two sources let Start's loop be checked by its last entry. True and 8080 come
            // back in the Init line through IBaseConfiguration.
            AppHost.RunProcess(new string[0], new SvcConfig("", new List<string> { "Source1", "Source2" }, true, 8080, ""));
            string text = ReadLog(log);
            Assert.Contains("ServiceBL.Init: sources: Source1, Source2; isDebugData: True; TestPort: 8080", text);
            Assert.Contains("ServiceBL.Start: running source Source2", text);
            Assert.Contains("AppHost.RunProcess: Starting ....", text);
            // The engine must still be running before CleanUp, and CleanUp is then expected to
            // call ServiceBL.Stop.
            Assert.DoesNotContain("ServiceBL.Stop", text);

            AppHost.CleanUp();
            Assert.Contains("ServiceBL.Stop: stopped", ReadLog(log));
        }

        [Fact]
        public void RunProcess_InitFailure_SkipsStartAndSignalsTheStop()
        {
            string log = StartLog("normal");
            // Console mode sets no stop routine.
            SingletonT<StopProcessHandler>.Instance.OnStopRoutine = null;

            // A null config makes ServiceBL.Init throw ArgumentNullException, which the test
            // expects RunProcess to log as an Init failure and to follow with a stop signal
            // instead of a start.
            AppHost.RunProcess(new string[0], null);

            // With OnStopRoutine null, ForceStopProcess sets the event. WaitStopProcess polls with
            // a zero timeout, so it is true only if the stop was signalled during RunProcess.
            Assert.True(SingletonT<StopProcessHandler>.Instance.WaitStopProcess());
            string text = ReadLog(log);
            Assert.Contains("LOGERR AppHost.RunProcess: Init FAIL!", text);
            Assert.DoesNotContain("start ?", text);
        }

        [Fact]
        public void ServiceMode_EngineFailure_ForceStopsWithoutCleanUp()
        {
            string log = StartLog("normal");

            // Main has not read a config in this process, so OnStart hands Init a null one.
            new ServiceHost().Start();

            // The test expects OnStart to fail Init and take the forced stop route down to OnStop
            // without ever logging the engine's Stop.
            string text = ReadLog(log);
            Assert.Contains("Init FAIL!", text);
            Assert.Contains("OnForceStop: Immediate Stop Service !", text);
            Assert.Contains("OnStop: Stop Service !", text);
            Assert.DoesNotContain("ServiceBL.Stop", text);
        }

        [Fact]
        public void ServiceMode_MonoServiceStartsTheEngineAndSigtermStopsIt()
        {
            // The exe's own config names one source. The lock file sits in the temp folder of this
            // run.
            string dir = CopyHost("<add key=\"sourceName\" value=\"Svc1\" />");

            // --no-daemon keeps mono-service in the foreground, so this Process is the service
            // itself and its Id can receive SIGTERM.
            using (Process service = Run("mono-service", "--no-daemon -l:" + Path.Combine(dir, "svc.lock") + " " + Path.Combine(dir, "AppHost.exe")))
            {
                try
                {
                    // "Starting ...." marks a finished start, and by then the source's Start line
                    // is already logged.
                    Assert.Contains("ServiceBL.Start: running source Svc1", WaitForLog(dir, "Starting ...."));

                    // SIGTERM asks mono-service to stop the service, which is expected to reach
                    // OnStop and the engine's Stop.
                    Run("kill", "-TERM " + service.Id).WaitForExit();

                    // Waiting 30 seconds at most makes a hung shutdown fail the test instead of
                    // blocking it.
                    Assert.True(service.WaitForExit(30000));
                    string text = WaitForLog(dir, "OnStop: Stop Service !");
                    Assert.Contains("ServiceBL.Stop: stopped", text);
                }
                finally
                {
                    // Ends a host left running after a failed assertion.
                    if (!service.HasExited) service.Kill();
                }
            }
        }

        [Fact]
        public void Main_TakesTheSourcesFromTheConfigInUse()
        {
            // The exe's config has a non-numeric LogDaysAgo and no sourceName.
            string dir = CopyHost("<add key=\"LogDaysAgo\" value=\"x\" />");
            string external = Path.Combine(dir, "debug.config");
            File.WriteAllText(external, Config("<add key=\"sourceName\" value=\"Debug1\" />"));

            // The exe's own config names no source: nothing runs.
            using (Process host = Run("mono", Path.Combine(dir, "AppHost.exe") + " -console"))
            {
                // With no source the host is expected to exit by itself.
                Assert.True(host.WaitForExit(30000));
            }

            // -config: makes the host take the external file, which names Debug1.
            using (Process host = Run("mono", Path.Combine(dir, "AppHost.exe") + " -console -config:" + external))
            {
                try
                {
                    string text = WaitForLog(dir, "Starting ....");
                    Assert.Contains("Use Debug Config file: " + external, text);
                    Assert.Contains("ServiceBL.Start: running source Debug1", text);
                }
                finally
                {
                    // Kill is needed because standard input is redirected, so the console wait
                    // loop never sees ESC and runs until stopped.
                    host.Kill();
                }
            }
        }

        [Fact]
        public void GetFromAppConfig_FoundMissingKeyAndMissingFile()
        {
            string path = Path.Combine(NewDir(), "app.config");
            File.WriteAllText(path, Config("<add key=\"LogDirectory\" value=\"Here\" />" +
                                           "<add key=\"sourceName\" value=\"A\" /><add key=\"sourceName\" value=\"B\" />"));
            // "old" shows that a found key overwrites value.
            string value = "old";

            Assert.True(AppHostSupport.GetFromAppConfig("appSettings", "LogDirectory", "Logs", ref value, path));
            Assert.Equal("Here", value);

            // The file loads but has no TraceLevel entry, so the default is written and the result
            // is false.
            Assert.False(AppHostSupport.GetFromAppConfig("appSettings", "TraceLevel", "Normal", ref value, path));
            Assert.Equal("Normal", value);

            // With the file missing, ReadEntries gives null, so value keeps "0" instead of taking
            // the default "30".
            value = "0";
            Assert.False(AppHostSupport.GetFromAppConfig("appSettings", "LogDaysAgo", "30", ref value, path + ".missing"));
            Assert.Equal("0", value);

            // The list overload keeps every sourceName entry in file order.
            List<string> names = new List<string>();
            Assert.True(AppHostSupport.GetFromAppConfig("appSettings", "sourceName", "", ref names, path));
            Assert.Equal(new[] { "A", "B" }, names);
        }

        [Fact]
        public void ArgSplit_ReadsEachSwitchInAnyCase()
        {
            bool console = false, install = false, uninstall = false, service = false;
            string param = "", config = "";

            // "install" has no leading '-' or '/', so it is skipped and install stays false. Only
            // the names are lowercased: the config and param values keep their case and trailing
            // space.
            AppHostSupport.ArgSplit(new[] { "-Console", "/UNINSTALL", "-Config:/tmp/Debug.config", "/param:-x ", "install" },
                                    ref console, ref install, ref uninstall, ref service, ref param, ref config);

            Assert.True(console);
            Assert.True(uninstall);
            Assert.False(install);
            Assert.False(service);
            Assert.Equal("/tmp/Debug.config", config);
            Assert.Equal("-x ", param);
        }

        [Fact]
        public void Logging_ErrorTraceLevelKeepsOnlyErrorAndStackLines()
        {
            // "error" makes PrintLine drop LOGINF lines before they reach the console or the file.
            string log = StartLog("error");

            AppHostSupport.hostLogger.PrintLine("Test", LogStatus.LOGINF, "info line");
            AppHostSupport.hostLogger.PrintLine("Test", LogStatus.LOGERR, "error line");
            AppHostSupport.hostLogger.PrintLine("Test", LogStatus.LOGSTK, "stack line");

            string text = ReadLog(log);
            Assert.DoesNotContain("info line", text);
            // Each line is time, status, logger name, then where and text, so AppHost prefixes
            // Test.
            Assert.Contains("LOGERR AppHost.Test: error line", text);
            Assert.Contains("LOGSTK AppHost.Test: stack line", text);
        }

        [Fact]
        public void Logging_DaysLimitDeletesOnlyOlderFilesOfThisLog()
        {
            // The new folder holds only this test's files, so the pattern AppHost_*.log matches
            // just the two touched AppHost files.
            string dir = Path.GetDirectoryName(StartLog("normal"));
            string old = Touch(dir, "AppHost_20200101.log", 10);
            string recent = Touch(dir, "AppHost_20200102.log", 1);
            string other = Touch(dir, "Other_20200101.log", 10);

            // 0 returns before any scan, so even the ten-day-old file stays.
            SingletonT<Logging>.Instance.SetDaysLimitationAgo(0);
            Assert.True(File.Exists(old));

            // With a five-day limit, the ten-day-old file is deleted and the one-day-old file is
            // kept. Other_ is kept because its prefix does not match.
            SingletonT<Logging>.Instance.SetDaysLimitationAgo(5);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(other));
        }

        [Fact]
        public void ServInstaller_NamesTheServiceFromTheExeConfig()
        {
            // Single fails unless ServInstaller holds exactly one ServiceInstaller.
            ServiceInstaller installer = new ServInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal("AppHostSvc", installer.ServiceName);
            Assert.Equal("AppHost Service", installer.DisplayName);
            Assert.Equal("AppHost; zalvaLor Mobile", installer.Description);
        }

        // Points the log at a new folder, as Main does, and gives its file.
        private static string StartLog(string traceLevel)
        {
            // The logger name AppHost is what the assertions expect before each where.
            AppHostSupport.CreateHostLogger("AppHost");
            // Each call gets a new random temp folder, so no test sees another test's log.
            AppHostSupport.InitSupport(new FileDefParameters("Logs", "AppHost_", "log"), NewDir(),
                                       new Logging.RegisterSupport(Logging.RegLog));
            SingletonT<Logging>.Instance.SetTraceLevel(traceLevel);
            // LogFile is set here, but the file is created only by the first PrintLine.
            return SingletonT<Logging>.Instance.LogFile;
        }

        private static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static string Config(string settings)
        {
            // ReadEntries looks up /configuration/section/add, which this wrapper supplies.
            return "<configuration><appSettings>" + settings + "</appSettings></configuration>";
        }

        // The built exe in a folder of its own, with its own config.
        private static string CopyHost(string settings)
        {
            string dir = NewDir();
            // The config is named as the exe's path plus ".config", the path SplitExecPath
            // derives.
            File.Copy(typeof(AppHost).Assembly.Location, Path.Combine(dir, "AppHost.exe"));
            File.WriteAllText(Path.Combine(dir, "AppHost.exe.config"), Config(settings));
            return dir;
        }

        private static string Touch(string dir, string name, int daysAgo)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "");
            // Setting the write time after writing makes the file look daysAgo days old to
            // SetDaysLimitationAgo.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysAgo));
            return path;
        }

        private static Process Run(string file, string args)
        {
            // Redirected input makes Console.IsInputRedirected true in the child, so
            // WaitStopProcess never reads keys.
            return Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        private static string ReadLog(string path)
        {
            // FileShare.ReadWrite lets the file be read while the log's StreamWriter still holds
            // it open for append.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        // Reads the host's logs until they hold text, for 30 seconds at most.
        private static string WaitForLog(string dir, string text)
        {
            string logs = Path.Combine(dir, "Logs");
            string read = string.Empty;
            // 300 tries of 100 ms give 30 seconds, and the loop ends early once the text appears.
            for (int i = 0; i < 300 && !read.Contains(text); i++)
            {
                Thread.Sleep(100);
                // All log files are joined, so a line counts whichever day's file holds it.
                read = Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(ReadLog)) : string.Empty;
            }
            // After a timeout the last read is returned, and the caller's assertion fails on it.
            return read;
        }
    }//C
}//NS
