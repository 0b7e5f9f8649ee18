/*
 * Tracks a two-signal PLC handshake: callers set Start and Request as the signals change, each
 * edge is appended to a handshake log file named by LogName, and the combined state of both flags
 * decides when events fire. When both signals are on, DeviceActionComplete runs on a background
 * worker. GetRequestOFF asks to be told when Request is off, and RequestActionComplete then fires
 * on the caller's thread, either at once or on the later falling edge of Request. Setting a flag
 * to its current value does nothing, so repeated writes of an unchanged signal neither log nor
 * fire.
 */
using OPCDeviceService.Log;
using System;
using System.Collections;
using System.ComponentModel;

namespace OPCDeviceService.Handshake
{
    public class PLCRepuestHandshake : IDisposable
    {
        /// <summary>
        /// Both events are raised with the string "0" as their argument in every call here.
        /// </summary>
        public delegate void DeviceActionEventArgs(object ActionEventArgs);
        public event DeviceActionEventArgs DeviceActionComplete;
        public event DeviceActionEventArgs RequestActionComplete;

        private string LogName = "";
        /// <summary>
        /// Being ThreadStatic, it starts null on every thread, which is why each logging step
        /// assigns a new list before adding to it.
        /// </summary>
        [ThreadStatic] private static ArrayList arrLog;//每个线程一份，并发写日志时互不覆盖

        public PLCRepuestHandshake(string LogName)
        {
            this.LogName = LogName;
        }

        private string _StartName;
        /// <summary>
        /// 启动信号名
        /// </summary>
        public string StartName
        {
            get { return _StartName; }
            set { _StartName = value; }
        }
        private bool _Start = false;
        public bool Start
        {
            get
            {
                return _Start;
            }
            set
            {
                // Only real edges are handled; assigning the current value skips logging and the
                // handshake check.
                if (_Start != value)
                {
                    if (value)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>Start ON", StartName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                    }
                    else 
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>Start OFF", StartName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                    }
                    // _Start must hold the new value before HandshakeChange runs, because that
                    // setter reads _Start and _Request rather than its argument.
                    _Start = value;
                    HandshakeChange = value;
                }
            }
        }
        private string _RequestName;
        /// <summary>
        /// 请求信号名
        /// </summary>
        public string RequestName
        {
            get { return _RequestName; }
            set { _RequestName = value; }
        }

        private bool _Request = false;
        public bool Request
        {
            get
            {
                return _Request;
            }
            set
            {
                if (_Request != value)
                {
                    if (value)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>Request ON", RequestName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                    }
                    else 
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>Request OFF", RequestName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                    }
                    // A pending GetRequestOFF completes only on the falling edge; the flag is
                    // cleared even when no handler is attached, so that completion is not kept for
                    // later.
                    if (RequestOFFBack&&!value)
                    {
                        RequestOFFBack = false;
                        if (RequestActionComplete != null)
                        {
                            RequestActionComplete("0");
                            arrLog = new ArrayList();
                            arrLog.Add(string.Format("{0}=>Request OFF Complete", RequestName));
                            Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                        }
                    }
                    // Stored after the completion event, so a RequestActionComplete handler that
                    // reads Request still sees true.
                    _Request = value;
                    HandshakeChange = value;
                }
            }
        }
        /// <summary>
        /// Remembers whether the handshake is in its both-on state; the setter's argument is only
        /// compared with this value to detect a change, and the new value is taken from _Start and
        /// _Request.
        /// </summary>
        private bool _HandshakeChange = false;
        private bool HandshakeChange
        { 
            get
            {
                return _HandshakeChange;
            }
            set
            {
                // Example: with Start on, Request rising passes true, which differs from false,
                // both flags are on, so this becomes true and the event fires; Request then
                // falling passes false, which differs, Start is still on, so the last branch
                // resets it to false.
                if ( _HandshakeChange != value)
                {
                    if (_Start && _Request)
                    {
                        _HandshakeChange = true;
                        if (DeviceActionComplete != null)
                        {
                            // The handler runs on a thread-pool thread, so the setter does not
                            // wait for the device action; exceptions from it go to the error log
                            // instead of reaching the caller.
                            using (BackgroundWorker bw = new BackgroundWorker())
                            {
                                bw.DoWork += (object send, DoWorkEventArgs args) =>
                                {
                                    try
                                    {
                                        DeviceActionComplete("0");
                                    }
                                    catch (Exception Ex)
                                    {
                                        Log.Log.GetIns().WriteErrorLog(Ex, Log.Log.LogType.Error);
                                    }
                                };
                                bw.RunWorkerCompleted += (object send, RunWorkerCompletedEventArgs args) =>
                                {
                                    bw.Dispose();
                                };
                                bw.RunWorkerAsync();
                            }
                        }
                        // Written right after the worker is started, so this line may appear
                        // before or after anything the handler itself logs.
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0},{1}=> ON Complete", StartName, RequestName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                        
                    }
                    else if (!_Start && !_Request)
                    {
                        _HandshakeChange = false;
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0},{1}=> OFF Complete", StartName, RequestName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                    }
                    else
                    {
                        // Exactly one signal is on, so the both-on state has ended or never began;
                        // no log line is written here.
                        _HandshakeChange = false;
                    }
                }
            }
        }
        private bool RequestOFFBack = false;
        /// <summary>
        /// Asks for RequestActionComplete once Request is off: if Request is on now, the call is
        /// deferred to the falling edge in the Request setter; otherwise it fires immediately on
        /// this thread. Calling it again while Request is on only sets the same flag, so one
        /// completion follows.
        /// </summary>
        public void GetRequestOFF()
        {
            if (Request)
            {
                RequestOFFBack = true;
            }
            else
            {
                RequestOFFBack = false;
                if (RequestActionComplete != null)
                {
                    RequestActionComplete("0");
                    arrLog = new ArrayList();
                    arrLog.Add(string.Format("{0}=>Request OFF Complete", RequestName));
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                }
            }
        }
        
        /// <summary>
        /// Resets the fields directly, bypassing the setters, so no log lines or events are
        /// produced; attached event handlers stay subscribed.
        /// </summary>
        public void Dispose()
        {
            _Start = false;
            _Request = false;
            _HandshakeChange = false;
            RequestOFFBack = false;
        }
    }
}
