/*
 * Runs the ServiceBL singleton either as a console process or as a Windows service, and can also
 * install or uninstall itself through the framework installer. Main resolves the executable paths,
 * picks the config file, sets up logging from appSettings, builds the service configuration, then
 * branches on the command-line flags. In console mode and in OnStart, RunProcess initializes and
 * then starts ServiceBL. Stopping goes through the StopProcessHandler singleton and CleanUp.
 * OnForceStop sets _isForceStop before stopping so that OnStop skips CleanUp on that path.
 */
#region Using Directives

using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.Configuration;

using System.IO;
using System.Threading;

using EM.Common;
using EM.Common.Logger;
using static EM.Common.Logger.Logging;
using EM.CallBiz.Priority.BL;
using EM.CallBiz.Priority.BL.Service;
using EM.CallBiz.Priority.Entities;
using EM.ServiceInterfaces;

using System.Collections.Generic;

#endregion

namespace EM.HostSvc
{
	/// <summary>
	/// Service entry class; in service mode Main creates one instance and hands it to
	/// ServiceBase.Run.
	/// </summary>
	public class AppHost : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Component container created in the constructor and disposed in Dispose(true).
		/// </summary>
		private IContainer ServiceComponents = null;
        /// <summary>
        /// Executable directory, filled by SplitExecPath in Main and read again in OnStart; it is
        /// static so the instance created later sees the value Main set.
        /// </summary>
        private static string DirectoryName = string.Empty;	
		/// <summary>
		/// Config path chosen in Main; ReadConfiguration reads the sourceName list from this file,
		/// so Main must set it before any ReadConfiguration call.
		/// </summary>
		private static string _configName = string.Empty;
        /// <summary>
        /// Set by OnForceStop and cleared in OnStart; while true, OnStop skips CleanUp.
        /// </summary>
        private bool _isForceStop = false;

        //--------------------------------------------
        // -- Control Service Routine
        //

        public static void RunProcess(string[] args, IBaseConfiguration config)
        {
            // The loop body runs once, because every path ends in break; a failing step leaves
            // early and the next step is not reached.
            while(true)
            {
                try
                {
                    AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGINF, "init ?");
                    // Init runs before Start; if it throws, the full exception text is logged, the
                    // stop handler is asked to force a stop, and Start is never attempted.
                    SingletonT<ServiceBL>.Instance.Init("", config);

                    AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGINF, "init !");
                }
                catch(Exception x)
                {
                    AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGERR, "Init FAIL! Error =>\n" + x.ToString());
                    SingletonT<EM.Common.StopProcessHandler>.Instance.ForceStopProcess();
                    break;
                }

                try
                {
                    AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGINF, "start ?");
                    SingletonT<ServiceBL>.Instance.Start();
                    AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGINF, "start !");
                }
                catch(Exception x)
                {
                    // A Start failure logs only the exception message, not the stack, and then
                    // forces a stop the same way.
                    AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGERR, "General Start FAIL! Error=>" + x.Message);
                    SingletonT<EM.Common.StopProcessHandler>.Instance.ForceStopProcess();
                    break;
                }

                AppHostSupport.hostLogger.PrintLine("RunProcess", LogStatus.LOGINF, "Starting ....");
                break;
            }
        }

        public static void CleanUp()
        {
            // Stops ServiceBL first, then releases the host support that Main set up.
            SingletonT<ServiceBL>.Instance.Stop();
			AppHostSupport.CleanUp();
		}

        /// <summary>
        /// Builds the service configuration from the file in _configName and from AppConfiguration;
        /// returns null when no sourceName entry is found.
        /// </summary>
        private static IBaseConfiguration ReadConfiguration(string appDir)
        {
            SvcConfig config = null;
            string lib = string.Empty;

            List<string> serviceNames = new List<string>();
            AppHostSupport.GetFromAppConfig("appSettings", "sourceName", "", ref serviceNames, _configName);

            string debugData = SingletonT<AppConfiguration>.Instance.GetAppConfig("isDebugData");
            bool isDebugData = false;
            // A missing or unparsable value leaves isDebugData false; bool.TryParse ignores case,
            // so "True" also gives true.
            bool.TryParse(debugData, out isDebugData);

            string sTestPort = SingletonT<AppConfiguration>.Instance.GetAppConfig("TestPort");
            int testPort = 0;
            // Likewise, a missing or non-numeric TestPort yields 0; for example, "abc" gives
            // testPort = 0.
            int.TryParse(sTestPort, out testPort);

            if (serviceNames.Count > 0)
            {
                config = new SvcConfig(lib, serviceNames, isDebugData, testPort, appDir);
            }

            return config;
        }

		//--------------------------------------------
		// -- Main and Install Uninstall Routine
		//

		public static void Main(string[] args) 
		{
			string svcName		= string.Empty;
			string svcExe		= string.Empty;
			string svcFile		= string.Empty;
			// The class name is later passed to CreateHostLogger.
			string svcObj		= typeof(AppHost).Name;

			string configPath   = string.Empty;
			
			// Path on service name
			AppHostSupport.SplitExecPath(null, 
				                         ref DirectoryName, 
				                         ref svcName, 
										 ref svcFile,
										 ref configPath);
			//
			// Search Standard parameters
			//
			bool isConsoleMode	= false;
			bool isServiceMode	= false;
			bool isInstall		= false;
			bool isUnInstall	= false;
			string installParameters	= string.Empty;
			string externalConfigPath	= string.Empty;

			// ArgSplit sets the mode flags, any install parameters and an optional external config
			// path from the command line.
			AppHostSupport.ArgSplit(args, ref isConsoleMode, ref isInstall,
									      ref isUnInstall, ref isServiceMode,
										  ref installParameters, ref externalConfigPath);

            // The external config path replaces the default only when that file exists; otherwise
            // the path from SplitExecPath stays in use.
            string configFile = configPath;
			if(externalConfigPath.Length > 0)
			{
				if(File.Exists(externalConfigPath) == true)
				{
                    configFile = externalConfigPath;
				}
			}

			//
			// Load Configuration from .config
			//
			if(SingletonT<AppConfiguration>.Instance.InitConfiguration(configFile) == true)
			{
                // configPath switches to the chosen file only if AppConfiguration loads it; on
                // failure the default path is kept for the settings read below.
                configPath = configFile;
			}
			// Set configuration name
			_configName = configPath;

			// Init service name
			svcExe		= svcName + ".exe";

			// Start logger module support
			string dir			= string.Empty;
			string traceDir		= string.Empty;
			string daysAgoStr	= string.Empty;
			// The defaults passed are Logs for LogDirectory, empty for TraceDirectory and 30 for
			// LogDaysAgo.
			AppHostSupport.GetFromAppConfig("appSettings", "LogDirectory", "Logs", 
                                            ref dir, configPath);
			AppHostSupport.GetFromAppConfig("appSettings", "TraceDirectory", "", 
                                            ref traceDir, configPath);
			daysAgoStr	= "0";
			AppHostSupport.GetFromAppConfig("appSettings", "LogDaysAgo", "30", 
                                            ref daysAgoStr, configPath);

            // Must run before any PrintLine, including the one in the AppHost constructor, since
            // they all go through AppHostSupport.hostLogger.
            AppHostSupport.CreateHostLogger(svcObj);

			// FileDefParameters gets the log directory, the prefix svcName + "_" and the extension
			// log.
			AppHostSupport.InitSupport(new FileDefParameters(dir, svcName + "_", "log"),
				                       DirectoryName, 
									   new RegisterSupport(Logging.RegLog));

			// enable console mode
			if(isConsoleMode == true)
			{
				// Console mode echoes logs to the console and marks error display as non-service;
				// the window title joins the exe name and the current directory with " ==> ".
				SingletonT<Logging>.Instance.Console = true;
				Console.Title = svcExe + " ==> " + Environment.CurrentDirectory;
				AppShowError._isService = false;
			}

			// Change Trace mode
			string traceLv = string.Empty;
			AppHostSupport.GetFromAppConfig("appSettings", "TraceLevel", "Normal", 
                                            ref traceLv, configPath);
			// The level is trimmed and lower-cased first, so " Normal " becomes "normal".
			SingletonT<Logging>.Instance.SetTraceLevel(traceLv.Trim().ToLower());

			int daysAgo	= 0;
			// An unparsable LogDaysAgo leaves daysAgo at 0.
			Int32.TryParse(daysAgoStr, out daysAgo);
			SingletonT<Logging>.Instance.SetDaysLimitationAgo(daysAgo);

            IBaseConfiguration config = null;
            try
            {
                // An exception here is logged and leaves config null; a null config, whether from
                // an exception or an empty sourceName list, ends Main without running, installing
                // or uninstalling anything.
                config = ReadConfiguration(DirectoryName);
            }
            catch (Exception)
            {
                AppHostSupport.hostLogger.PrintLine("Main", LogStatus.LOGSTK, "Configuration Service error. Process aborted!");
            }

            if (config != null)
            {
                //
                // Control main routine from argument
                //
                AppHostSupport.hostLogger.PrintLine("Main", LogStatus.LOGINF, "Start Service Main 0");

                // for debug mode chk config file name.
                if (externalConfigPath.Length > 0)
                {
                    // configFile equals the external path only when that file existed, so this
                    // logs whether the debug config was actually picked.
                    if (configFile == externalConfigPath)
                    {
                        AppHostSupport.hostLogger.PrintLine("Main", LogStatus.LOGINF, "Use Debug Config file: " + configFile);
                    }
                    else
                    {
                        AppHostSupport.hostLogger.PrintLine("Main", LogStatus.LOGINF, "Fail Use Debug Config file: " + configFile);
                    }
                }

                if (isConsoleMode == true)
                {
                    // Console mode starts the service in this process, waits until the stop
                    // handler signals a stop, then cleans up.
                    RunProcess(args, config);

                    Console.WriteLine("Wait for <ESC> press to terminate service.");
                    Console.WriteLine();

                    // WaitStopProcess is checked on each pass, with IsStopProcess(10) called
                    // between checks; the loop ends once WaitStopProcess returns true.
                    while (!SingletonT<StopProcessHandler>.Instance.WaitStopProcess())
                    {
                        SingletonT<StopProcessHandler>.Instance.IsStopProcess(10);
                    }

                    CleanUp();
                }

                // Install or uninstall also runs after console mode if both flags were given, and
                // returns before service mode.
                if (isInstall == true || isUnInstall == true)
                {
                    // Arguments for InstallHelper, in order: /u when uninstalling, the log file
                    // switch, then installParameters joined directly to the exe name with no
                    // separator. For example, uninstalling Svc with no log file and no parameters
                    // gives "/u", "/LogFile=Svc.log$", "Svc.exe".
                    List<string> cmds = new List<string>();

                    if (isUnInstall == true) cmds.Add("/u");

                    string logName = SingletonT<Logging>.Instance.LogFile;
                    // Falls back to svcName + ".log" when the logger has no file name.
                    if (logName.Length == 0) logName = svcName + ".log";

                    cmds.Add("/LogFile=" + logName + "$");
                    cmds.Add(installParameters + svcExe);

                    try
                    {
                        ManagedInstallerClass.InstallHelper(cmds.ToArray());
                    }
                    catch (Exception x)
                    {
                        // Install errors are logged, not rethrown, and Main returns either way.
                        AppHostSupport.hostLogger.PrintLine("Main", LogStatus.LOGSTK, "Install Fatal Error! " + x.ToString());
                    }

                    return;
                }

                // Service mode runs only when no other mode flag was set; ServiceBase.Run blocks
                // until the service stops.
                if (isConsoleMode == false && isInstall == false && isUnInstall == false)
                {
                    ServiceBase[] ServicesToRun;

                    // Set service objct name here
                    ServicesToRun = new ServiceBase[] { new AppHost() };

                    ServiceBase.Run(ServicesToRun);
                }
            }
		}

		/// <summary>
		/// Relies on the host logger that Main creates before this constructor can run.
		/// </summary>
		public AppHost()
		{
			ServiceComponents =  new System.ComponentModel.Container();
            AppHostSupport.hostLogger.PrintLine("Host()", LogStatus.LOGINF, "!!! " + ServiceName);
		}

		protected override void OnStart(string[] args) 
		{
            // Cleared on each start so that an earlier forced stop does not make the next OnStop
            // skip CleanUp.
            _isForceStop = false;

			AppShowError._isService = true;
            // Registers OnForceStop as the stop handler's stop routine; RunProcess calls
            // ForceStopProcess when Init or Start fails.
            SingletonT<EM.Common.StopProcessHandler>.Instance.OnStopRoutine = new StopProcessHandler.StopRoutineEvent(this.OnForceStop);

            AppHostSupport.hostLogger.PrintLine("OnStart", LogStatus.LOGINF, "Start Main 0");

            // Configuration is read again in the service process, from the same _configName that
            // Main set.
            IBaseConfiguration config = ReadConfiguration(DirectoryName);
            RunProcess(args, config);

			base.OnStart(args);
		}

        /// <summary>
        /// Sets _isForceStop before calling Stop; ServiceBase.Stop runs OnStop, which sees the flag
        /// and skips CleanUp.
        /// </summary>
        private void OnForceStop()
        {
            _isForceStop = true;

            AppHostSupport.hostLogger.PrintLine("OnForceStop", LogStatus.LOGSTK, "Immediate Stop Service ?");

            Stop();

            AppHostSupport.hostLogger.PrintLine("OnForceStop", LogStatus.LOGSTK, "Immediate Stop Service !");

            Thread.Sleep(5);
        }
 
        protected void OnStop_bk()
        {
            File.Delete(@"c:\aaa\chdeb.txt");
            TextWriter tw = new StreamWriter(@"c:\aaa\chdeb.txt");

            if (null != tw) tw.WriteLine("111");

            AppHostSupport.hostLogger.PrintLine("OnStop", LogStatus.LOGINF, "Stop Service ? ");

            if (null != tw) tw.WriteLine("222");

            SingletonT<EM.Common.StopProcessHandler>.Instance.SetStopProcess();

            if (null != tw) tw.WriteLine("333");

            if (!_isForceStop) CleanUp();

            if (null != tw) tw.WriteLine("444");

            base.OnStop();

            if (null != tw) tw.WriteLine("555");

            AppHostSupport.hostLogger.PrintLine("OnStop", LogStatus.LOGINF, "Stop Service !");

            if (null != tw) tw.WriteLine("666");

            Thread.Sleep(5);

            if (null != tw) tw.Close();
        }

        /// <summary>
        /// Signals the stop handler first, then stops ServiceBL and host support unless a forced
        /// stop is under way.
        /// </summary>
        protected override void OnStop()
        {
            AppHostSupport.hostLogger.PrintLine("OnStop", LogStatus.LOGINF, "Stop Service ? ");

            SingletonT<EM.Common.StopProcessHandler>.Instance.SetStopProcess();

            if (!_isForceStop) CleanUp();

            base.OnStop();

            AppHostSupport.hostLogger.PrintLine("OnStop", LogStatus.LOGINF, "Stop Service !");

            Thread.Sleep(5);
        }

        protected override void OnShutdown()
        {
            AppHostSupport.hostLogger.PrintLine("OnShutdown", LogStatus.LOGINF, "Stop Service for OnShutdown");

            // A system shutdown follows the same path as a normal stop.
            OnStop();
        }
 
 

		/// <summary>
		/// Disposes the component container only when called from Dispose(), then lets the base
		/// class release its own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				if (ServiceComponents != null)
				{
					ServiceComponents.Dispose();
				}
			}
			base.Dispose(disposing);
		}
 }//C
}//NS
