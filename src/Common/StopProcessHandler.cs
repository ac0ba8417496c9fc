#region Using Directives

using System;
using System.Threading;

#endregion

namespace EM.Common
{
    /// <summary>
    /// The process-wide stop signal. In service mode OnStopRoutine stops the service; in console
    /// mode the wait loop in Main polls the signal and the ESC key.
    /// </summary>
    public class StopProcessHandler
    {
        public delegate void StopRoutineEvent();

        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        public StopRoutineEvent OnStopRoutine { get; set; }

        public void SetStopProcess()
        {
            _stopEvent.Set();
        }

        /// <summary>
        /// Waits up to ms milliseconds for the stop signal and says whether it came.
        /// </summary>
        public bool IsStopProcess(int ms)
        {
            return _stopEvent.WaitOne(ms);
        }

        /// <summary>
        /// True once the stop is signalled. An ESC key press on the console signals it.
        /// </summary>
        public bool WaitStopProcess()
        {
            if (!Console.IsInputRedirected && Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Escape)
            {
                SetStopProcess();
            }
            return IsStopProcess(0);
        }

        /// <summary>
        /// Runs OnStopRoutine where one is set (service mode), else signals the stop.
        /// </summary>
        public void ForceStopProcess()
        {
            if (OnStopRoutine != null) OnStopRoutine();
            else SetStopProcess();
        }
    }//C
}//NS
