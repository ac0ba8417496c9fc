// Stand-in for the ServiceBL engine, whose logic is not part of this repository. It keeps the
// order of the calls that AppHost makes (Init before Start) and logs what it is given, so that
// the host runs end to end.

#region Using Directives

using System;

using EM.Common;
using EM.Common.Logger;
using EM.ServiceInterfaces;

#endregion

namespace EM.CallBiz.Priority.BL.Service
{
    public class ServiceBL
    {
        private IBaseConfiguration _config = null;

        public void Init(string lib, IBaseConfiguration config)
        {
            if (config == null) throw new ArgumentNullException("config");

            _config = config;
            Log("Init", "sources: " + string.Join(", ", config.ServiceNames) +
                        "; isDebugData: " + config.IsDebugData + "; TestPort: " + config.TestPort);
        }

        public void Start()
        {
            if (_config == null) throw new InvalidOperationException("ServiceBL is not initialised.");

            foreach (string source in _config.ServiceNames) Log("Start", "running source " + source);
        }

        public void Stop()
        {
            Log("Stop", "stopped");
        }

        private static void Log(string where, string text)
        {
            SingletonT<Logging>.Instance.PrintLine("ServiceBL", where, LogStatus.LOGINF, text);
        }
    }//C
}//NS
