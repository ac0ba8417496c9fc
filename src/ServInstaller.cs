/*
 * Registers the executable as an automatically starting LocalSystem service when the framework
 * install tools run. The constructor reads the service name, display name and description from
 * appSettings. It prefers a config file in a temp directory named after the executable when one
 * exists, and otherwise falls back to defaults built from the executable name. If that preferred
 * file lacks a ServiceName key, the constructor reads again without the temp-directory override.
 */
#region Using Directives



using Microsoft.Win32;
using System.IO;

using System.Runtime.InteropServices;
using System.Security.Permissions;

using System.Configuration;

using System.ServiceProcess;
using System.ComponentModel;

using System.Configuration.Install;
using System.Reflection;

using EM.Common;
using EM.Common.Logger;

#endregion

namespace EM.HostSvc
{
    /// <summary>
    /// RunInstaller(true) lets InstallHelper and installutil find and instantiate this class in the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
	public class ServInstaller : System.Configuration.Install.Installer
	{
		// Required designer variable.
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Member names serve as appSettings keys through ToString, so renaming a member changes
        /// the key that is read.
        /// </summary>
        public enum ServiceArgParemeters
        {
            ServiceName = 0,
            DisplayName,
            Description
        }

		public ServInstaller()
		{
			components = new System.ComponentModel.Container();
			bool hasConfigFile			= true;
			string svcName				= ""; 
            string svcDisplayName       = "";
            string svcDescriptions      = "";

			// The loop makes at most two passes: the first may use the temp config, and the second
			// runs only if the first found no ServiceName key, always ending in break.
			do
			{
				//
				// Path on service name
				//
				string directoryName	= "";
				string svcLib			= "";
				string svcExe			= "";
				string configPath		= "";

				AppHostSupport.SplitExecPath(Assembly.GetExecutingAssembly(), ref directoryName, 
										                                      ref svcLib, 
																              ref svcExe,
																              ref configPath);

				if(hasConfigFile == true)
				{
					// The temp override is tried only on the first pass, while hasConfigFile is
					// still true.
					if(Directory.Exists("c:\\temp") == true)
					{
						string tempConfig = string.Concat("c:\\temp\\", svcExe, ".config");
						if(File.Exists(tempConfig) == true)
						{
							configPath = tempConfig;
						}
					}
				}

				// Get Logger parameters
				string homeDir		= string.Empty;

				AppHostSupport.GetFromAppConfig("appSettings", "LogDirectory", "LogInstall", 
                                                ref homeDir, configPath);

				// Logging is set up on each pass, with LogInstall as the default directory.
				AppHostSupport.InitSupport(new FileDefParameters(homeDir, 
				                                                 svcLib + "_", 
				                                                 "log"),
				                           directoryName, 
                                           new Logging.RegisterSupport(Logging.RegLog));

                // These defaults apply when a key is missing or empty. For a value "X" they give
                // "X", "X_Disp" and "X; zalvaLor Mobile".
                svcName           = svcLib;
                svcDisplayName    = svcLib + "_Disp";
                svcDescriptions   = svcLib + @"; zalvaLor Mobile";

				bool isExist		= false;
				string paramValue   = "";

                string guiParameter = ServiceArgParemeters.ServiceName.ToString();
				// isExist records only whether the ServiceName key was found; a found but empty
				// value still counts as found and keeps the default name.
				if(isExist = AppHostSupport.GetFromAppConfig("appSettings", guiParameter, "", ref paramValue, configPath) == true)
				{
					if(paramValue.Length > 0) svcName = paramValue;
				}

                guiParameter = ServiceArgParemeters.DisplayName.ToString();
                // Each lookup replaces its default only when the key is found and its value is
                // non-empty.
                if (AppHostSupport.GetFromAppConfig("appSettings", guiParameter, "", ref paramValue, configPath) == true)
                {
                    if (paramValue.Length > 0) svcDisplayName = paramValue;
                }

                guiParameter = ServiceArgParemeters.Description.ToString();
                if (AppHostSupport.GetFromAppConfig("appSettings", guiParameter, "", ref paramValue, configPath) == true)
                {
                    if (paramValue.Length > 0) svcDescriptions = paramValue;
                }

				// A missing ServiceName on the first pass triggers one retry without the temp
				// override; any other case ends the loop.
				if(hasConfigFile == true && isExist == false)
				{
					hasConfigFile = false;
				}
				else
				{
					// Break out while loop
					break;
				}

			}while(true);

 
			ServiceProcessInstaller svcProcInstaller;
			ServiceInstaller svcInstaller;


			// 
			// service process installer
			// 
			svcProcInstaller = new ServiceProcessInstaller();

			// 
			svcInstaller = new ServiceInstaller();
			// 
			svcInstaller.ServiceName   = svcName;
            svcInstaller.DisplayName   = svcDisplayName;
            svcInstaller.Description   = svcDescriptions;

			// The service runs under the LocalSystem account and starts automatically.
			svcProcInstaller.Account = ServiceAccount.LocalSystem;
			svcInstaller.StartType = ServiceStartMode.Automatic;

			// Both installers are added so that installing creates the service process entry and
			// the service itself.
			Installers.Add(svcProcInstaller);
			Installers.Add(svcInstaller);

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the component container only when called from Dispose(), then lets the base
			// installer dispose.
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

	}//C
}//NS
