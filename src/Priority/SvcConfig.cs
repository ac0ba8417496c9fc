/*
 * Holds the engine's settings in read-only properties that only the constructor sets.
 * ServiceNames, IsDebugData and TestPort are what ServiceBL.Init logs through IBaseConfiguration.
 */
#region Using Directives

using System.Collections.Generic;

using EM.ServiceInterfaces;

#endregion

namespace EM.CallBiz.Priority.Entities
{
    /// <summary>
    /// The engine's configuration as AppHost reads it from appSettings.
    /// </summary>
    public class SvcConfig : IBaseConfiguration
    {
        public string Lib { get; private set; }
        public List<string> ServiceNames { get; private set; }
        public bool IsDebugData { get; private set; }
        public int TestPort { get; private set; }
        public string AppDir { get; private set; }

        /// <summary>
        /// Stores serviceNames by reference, so the caller's later changes to that list show
        /// through ServiceNames. ServiceBL.Start runs one source per entry.
        /// </summary>
        public SvcConfig(string lib, List<string> serviceNames, bool isDebugData, int testPort, string appDir)
        {
            Lib             = lib;
            ServiceNames    = serviceNames;
            IsDebugData     = isDebugData;
            TestPort        = testPort;
            AppDir          = appDir;
        }
    }//C
}//NS
