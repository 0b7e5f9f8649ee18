/*
 * Writes timestamped log entries under the application's base directory in DeviceService\. The
 * public Write methods format an exception or a list of messages into a block framed by dashed
 * lines, and the private WriteLog overloads map the LogType to a folder, add a year-month
 * subfolder and a per-day file name, then append through FilesOperation. Callers share the single
 * instance from GetIns. Each method catches and discards its own exceptions, so a failed write is
 * not passed on to the caller.
 */
using System;
using System.Collections;
using System.Text;

namespace OPCDeviceService.Log
{
    class Log
    {
        /// <summary>
        /// Created once when the type loads and returned by GetIns; the public constructor still
        /// allows other instances, which write to the same LogPath.
        /// </summary>
        private static Log _instance = new Log();

        /// <summary>
        /// Ends with a backslash so category folders can be appended directly.
        /// </summary>
        private string LogPath = AppDomain.CurrentDomain.BaseDirectory + "DeviceService\\";

        public static Log GetIns()
        {
            return _instance;
        }

        public Log()
        {
        }

        /// <summary>
        /// 写日志输出
        /// </summary>
        private void WriteLog(string LogStr, LogType logType)
        {
            try
            {
                string Filepath = LogPath;
                // A LogType value outside these five cases leaves Filepath unchanged, so the month
                // folder is created directly under DeviceService.
                switch (logType)
                {
                    case LogType.System:
                        Filepath = Filepath + "Log\\System\\";
                        break;
                    case LogType.Error:
                        Filepath = Filepath + "Log\\Error\\";
                        break;
                    case LogType.PlcLog:
                        Filepath = Filepath + "Readme\\PLCLog\\";//输出信息日志
                        break;
                    case LogType.PlcAlarm:
                        Filepath = Filepath + "Readme\\PlcAlarm\\";//输出信息日志
                        break;
                    case LogType.Handshake:
                        Filepath = Filepath + "Readme\\Handshake\\";//输出信息日志
                        break;

                }
                // Example: a Handshake entry goes to
                // DeviceService\Readme\Handshake\<yyyyMM>\<yyyy-MM-dd>.log, giving one file per
                // day grouped in one folder per month.
                Filepath = Filepath + DateTime.Now.ToString("yyyyMM") + "\\";
                string fileName = DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                new FilesOperation().SaveFile(Filepath, fileName, LogStr);
            }
            catch (Exception Ex)
            {
            }
        }
        /// <summary>
        /// 写日志输出
        /// </summary>
        private void WriteLog(string LogStr, LogType logType,string LogFileName)
        {
            try
            {
                string Filepath = LogPath;
                switch (logType)
                {
                    case LogType.System:
                        Filepath = Filepath + "Log\\System\\";
                        break;
                    case LogType.Error:
                        Filepath = Filepath + "Log\\Error\\";
                        break;
                    case LogType.PlcLog:
                        Filepath = Filepath + "Readme\\PLCLog\\";//输出信息日志
                        break;
                    case LogType.PlcAlarm:
                        Filepath = Filepath + "Readme\\PlcAlarm\\";//输出信息日志
                        break;
                    case LogType.Handshake:
                        Filepath = Filepath + "Readme\\Handshake\\";//输出信息日志
                        break;
                }
                Filepath = Filepath + DateTime.Now.ToString("yyyyMM") + "\\";
                // Same layout as the other overload, but the caller's name prefixes the file, e.g.
                // OPCServer_<yyyy-MM-dd>.log, so each named source gets its own daily file.
                string fileName = LogFileName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                new FilesOperation().SaveFile(Filepath, fileName, LogStr);
            }
            catch (Exception Ex)
            {
            }
        }
        /// <summary>
        /// 写日志输出
        /// </summary>
        public void WriteErrorLog(Exception ex,LogType logType)
        {
            try
            {
                DateTime t = DateTime.Now;
                // Milliseconds are appended without padding, so 5 ms prints as ":5] " rather than
                // ":005] "; the colon at the end of the format separates seconds from
                // milliseconds.
                string LogStr = "[" + t.ToString("yyyy-MM-dd HH:mm:ss:") + t.Millisecond.ToString() + "] ";
                StringBuilder errorlog = new StringBuilder();
                errorlog.AppendLine("----------------------------------");
                // GetBaseException gives the innermost exception, so these first lines show the
                // root cause while the later lines show the outer exception's own message, source
                // and stack.
                errorlog.AppendFormat("{0} Error Msg：{1}", LogStr, ex.GetBaseException().Message);
                errorlog.AppendLine();
                errorlog.AppendFormat("{0} Stack：{1}", LogStr, ex.GetBaseException().StackTrace);
                errorlog.AppendLine();
                // Records the LogType it was called with; the same value also picks the folder in
                // WriteLog.
                errorlog.AppendFormat("{0} Ect：{1}", LogStr, logType);
                errorlog.AppendLine();
                errorlog.AppendFormat("{0} {1}", LogStr, ex.Message.ToString());
                errorlog.AppendLine();
                errorlog.AppendFormat("{0} {1}", LogStr, ex.Source);
                errorlog.AppendLine();
                errorlog.AppendFormat("{0} {1}", LogStr, ex.StackTrace);
                errorlog.AppendLine();
                errorlog.AppendLine("----------------------------------");
                // Uses the overload without a file name, so error entries go into the shared daily
                // file of that category.
                WriteLog(errorlog.ToString(), logType);
            }
            catch (Exception Ex)
            {
            }
        }
        /// <summary>
        /// 写日志输出
        /// </summary>
        public void WriteReadmeLog(ArrayList arrMsg,LogType logType)
        {
            try
            {
                DateTime t = DateTime.Now;
                // Taken once, so every message in the list carries the same timestamp; each item
                // is written with its ToString.
                string LogStr = "[" + t.ToString("yyyy-MM-dd HH:mm:ss:") + t.Millisecond.ToString() + "] ";
                StringBuilder errorlog = new StringBuilder();
                errorlog.AppendLine("----------------------------------");
                // An empty list still writes the two dashed lines; a null list throws inside the
                // try and nothing is written.
                foreach (object o in arrMsg)
                {
                    errorlog.AppendFormat("{0} {1}", LogStr, o);
                    errorlog.AppendLine();
                }
                errorlog.AppendLine("----------------------------------");
                WriteLog(errorlog.ToString(), logType);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 写日志输出
        /// </summary>
        public void WriteReadmeLog(ArrayList arrMsg, LogType logType,string LogFileName)
        {
            try
            {
                DateTime t = DateTime.Now;
                string LogStr = "[" + t.ToString("yyyy-MM-dd HH:mm:ss:") + t.Millisecond.ToString() + "] ";
                StringBuilder errorlog = new StringBuilder();
                errorlog.AppendLine("----------------------------------");
                foreach (object o in arrMsg)
                {
                    errorlog.AppendFormat("{0} {1}", LogStr, o);
                    errorlog.AppendLine();
                }
                errorlog.AppendLine("----------------------------------");
                WriteLog(errorlog.ToString(), logType, LogFileName);
            }
            catch (Exception Ex)
            {
            }
        }

        public enum  LogType
        { 
            System=0,
            Error=10,
            PlcLog=20,
            PlcAlarm=30,
            Handshake=40
        }
    }
}
