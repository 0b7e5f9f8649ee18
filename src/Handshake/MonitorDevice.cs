/*
 * Tracks one on/off device value and reports each change. Setting DeviceValue to a different value
 * logs ON or OFF under the monitor's name and raises DeviceActionComplete with the string "1" or
 * "0". Setting the same value again does nothing.
 */
using System;
using OPCDeviceService.Device;
using System.Collections;

namespace OPCDeviceService.Handshake
{
    public class MonitorDevice : IDisposable
    {
        public delegate void DeviceActionEventArgs(object ActionEventArgs);
        public event DeviceActionEventArgs DeviceActionComplete;
        ArrayList arrLog = new ArrayList();
        /// <summary>
        /// Log target name used for every ON/OFF log line.
        /// </summary>
        string LogName = "";
        public MonitorDevice(string LogName)
        {
            this.LogName = LogName;
        }

        string monitorname;
        public string MonitorName
        {
            get { return monitorname; }
            set { monitorname = value; }
        }

        bool _DeviceValue = false;
        public bool DeviceValue
        {
            get { return _DeviceValue; }
            set
            {
                // Only a real change acts: false to true logs ON and raises "1", and a second true
                // is ignored.
                if (_DeviceValue != value)
                {
                    _DeviceValue = value;
                    if (value == true)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>DeviceValue ON", MonitorName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                        if (DeviceActionComplete != null)
                        {

                            DeviceActionComplete("1");
                        }
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("{0}=>DeviceValue OFF", MonitorName));
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, LogName);
                        if (DeviceActionComplete != null)
                        {
                            DeviceActionComplete("0");
                        }
                    }
                }

            }
        }

        public void Dispose()
        {
            // Resets the value without logging or raising the event, so the next time DeviceValue
            // is set to true it counts as a change and fires again.
            _DeviceValue = false;
        }
    }
}
