#region Using Directives

using System;
using System.IO;

#endregion

namespace EM.Common.Logger
{
    public enum LogStatus
    {
        LOGINF = 0,
        LOGERR,
        LOGSTK
    }

    /// <summary>
    /// A log's folder, file name prefix and extension.
    /// </summary>
    public class FileDefParameters
    {
        public string Dir { get; private set; }
        public string Prefix { get; private set; }
        public string Ext { get; private set; }

        public FileDefParameters(string dir, string prefix, string ext)
        {
            Dir     = dir;
            Prefix  = prefix;
            Ext     = ext;
        }
    }//C

    /// <summary>
    /// Writes lines through the Logging singleton under one name.
    /// </summary>
    public class HostLogger
    {
        private readonly string _name;

        public HostLogger(string name)
        {
            _name = name;
        }

        public void PrintLine(string where, LogStatus status, string text)
        {
            SingletonT<Logging>.Instance.PrintLine(_name, where, status, text);
        }
    }//C

    /// <summary>
    /// The process log, used through SingletonT: one file a day, and the console when Console is set.
    /// </summary>
    public class Logging
    {
        public delegate void RegisterSupport(FileDefParameters def, string baseDir);

        private readonly object _lock = new object();
        private StreamWriter _writer = null;
        private FileDefParameters _fileDef = null;
        private bool _errorsOnly = false;

        public bool Console { get; set; }
        public string LogFile { get; private set; } = string.Empty;

        /// <summary>
        /// Sets the log file: the folder def.Dir under baseDir, made if missing, and the file
        /// "prefix" + date + "." + ext.
        /// </summary>
        public static void RegLog(FileDefParameters def, string baseDir)
        {
            Logging log = SingletonT<Logging>.Instance;
            string dir = Path.Combine(baseDir, def.Dir);
            Directory.CreateDirectory(dir);

            log.Close();
            log._fileDef = def;
            log.LogFile = Path.Combine(dir, def.Prefix + DateTime.Now.ToString("yyyyMMdd") + "." + def.Ext);
        }

        /// <summary>
        /// "error" keeps only LOGERR and LOGSTK lines; any other level keeps every line.
        /// </summary>
        public void SetTraceLevel(string level)
        {
            _errorsOnly = level == "error";
        }

        /// <summary>
        /// Deletes this log's files last written more than days ago; 0 keeps them all.
        /// </summary>
        public void SetDaysLimitationAgo(int days)
        {
            if (days <= 0 || _fileDef == null) return;

            DateTime limit = DateTime.Now.AddDays(-days);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(LogFile), _fileDef.Prefix + "*." + _fileDef.Ext))
            {
                if (File.GetLastWriteTime(file) < limit) File.Delete(file);
            }
        }

        public void PrintLine(string name, string where, LogStatus status, string text)
        {
            if (_errorsOnly && status == LogStatus.LOGINF) return;

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}.{3}: {4}", DateTime.Now, status, name, where, text);
            lock (_lock)
            {
                if (Console) System.Console.WriteLine(line);
                if (LogFile.Length == 0) return;

                if (_writer == null) _writer = new StreamWriter(LogFile, true) { AutoFlush = true };
                _writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Closes the file; a later line opens it again.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                if (_writer != null) _writer.Close();
                _writer = null;
            }
        }
    }//C
}//NS
