/*
 * Drives a four-signal OPC handshake with a PLC for one device group. The PC writes Start and
 * Request, and the PLC answers on Receive and Complete. DeviceAction writes Start ON. Each
 * confirmed write, reported through the async-write callback, leads to the next step in
 * ReturnJudge. The four property values are refreshed only from DataChange notifications, and
 * their setters push the sequence forward: Request goes OFF once Receive and Complete are both ON,
 * and Start goes OFF once both drop. The run ends, and DeviceActionComplete("0") is raised, when
 * Start is read back as OFF. Writes go one at a time through the shared isWriteComplete flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OPCDeviceService.Device;
using OPCAutomation;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace OPCDeviceService.Handshake
{
    /// <summary>
    /// PLC->PC写
    /// </summary>
    public class PCRequestHandshake:IDisposable
    {
        /// <summary>
        /// Set by DeviceAction and cleared when Start reads back OFF or on Dispose. Retries after a
        /// failed write, and the completion event, happen only while it is true.
        /// </summary>
        public bool isRunning = false;
        /// <summary>
        /// The argument is a string: "1" means the group was unusable, and "0" means the handshake
        /// finished.
        /// </summary>
        public delegate void DeviceActionEventArgs(object ActionEventArgs);
        public event DeviceActionEventArgs DeviceActionComplete;
        [ThreadStatic] private static ArrayList arrLog;//每个线程一份，并发写日志时互不覆盖
        private bool _Start = false;
        private bool _Request = false;
        private bool _Receive = false;
        private bool _Complete = false;
        /// <summary>
        /// Gate that allows one outstanding write. ItemWrite clears it and the async-write callback
        /// or a write exception sets it again; while it is false, further ItemWrite calls return
        /// without writing anything.
        /// </summary>
        private bool isWriteComplete = true;

        /// <summary>
        /// Mirrors the Start item as last read from the server, not as last written. The setter
        /// reacts only to a real change, so repeated notifications of the same value do nothing.
        /// </summary>
        public bool Start
        {
            get
            {
                return _Start;
            }
            set
            {
                if (value != _Start)
                {
                    _Start = value;
                    PCStartPointChange("Start", value);
                }
            }
        }

        /// <summary>
        /// Mirrors the Request item from DataChange; a change is only logged.
        /// </summary>
        public bool Request
        {
            get
            {
                return _Request;
            }
            set
            {
                if (value != _Request)
                {
                    _Request = value;
                    PCRequestPointChange("Request", value);
                }
            }
        }

        /// <summary>
        /// Mirrors the PLC's Receive item. A change runs PLCPointChange, which reads this property
        /// and Complete after the new value is stored.
        /// </summary>
        public bool Receive
        {
            get
            {
                return _Receive;
            }
            set
            {
                if (_Receive != value)
                {
                    _Receive = value;
                    PLCPointChange("Receive", value);
                }
            }
        }

        /// <summary>
        /// Mirrors the PLC's Complete item and, like Receive, runs PLCPointChange after the field
        /// is updated.
        /// </summary>
        public bool Complete
        {
            get
            {
                return _Complete;
            }
            set
            {
                if (_Complete != value)
                {
                    _Complete = value;
                    PLCPointChange("Complete", value);
                }
            }
        }

        /// <summary>
        /// Configuration group that supplies the name used in logs, the item list and the base
        /// TransactionID.
        /// </summary>
        private Device.Group group;
        
        /// <summary>
        /// OPC group wrapper that performs the writes and raises the callbacks. It stays null if
        /// the constructor fails.
        /// </summary>
        private Group SyncGroup;

        /// <summary>
        /// Builds the OPC group and attaches both callbacks before InitLoad, so any notification
        /// raised during loading reaches this object. Failures are logged rather than thrown.
        /// </summary>
        public PCRequestHandshake(Server server, Device.Group group)
        {
            this.group = group;
            try
            {
                //组
                SyncGroup = new Group(server, group);
                SyncGroup.AsyncWriteComplete += new Group.AsyncWriteCompleteEventHandler(SyncGroup_AsyncWriteComplete);
                SyncGroup.DataChange += new Group.DataChangeEventHandler(SyncGroup_DataChange);         
                //初始化状态
                SyncGroup.InitLoad();                                  
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }

        }

        /// <summary>
        /// 握手动作
        /// </summary>
        public void DeviceAction()
        {
            try
            {                
                // At least four items are needed because the handshake uses client handles 1 to 4
                // for Start, Request, Receive and Complete.
                if (group != null && group.listItems!=null && group.listItems.Count>=4)
                {                    
                    // Start is the value read back from the server. A run is started only when
                    // Start reads OFF, so a second call during a run only logs.
                    if (!Start)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add(group.Name + "=>Run");
                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);

                        // isRunning is set before the write so that a failed Start ON write is
                        // retried in ReturnJudge.
                        isRunning = true;
                        System.Threading.Thread.Sleep(100);
                        // Writes Start ON. The confirmation of this write in ReturnJudge is what
                        // triggers the Request write.
                        ItemWrite("Start", 1);
                    }
                    else {
                        arrLog = new ArrayList();
                        arrLog.Add(group.Name + "=>is Run........");
                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name); 
                    }
                }
                else {
                    // An unusable group is reported at once with "1". If the event has no
                    // subscribers the call throws, and the catch below logs the exception.
                    DeviceActionComplete("1");
                }
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// 写条目,ClientHandle:1为Start信号,2为Request信号,3为Receive信号,4为Complete信号
        /// </summary>
        private void ItemWrite(string ItemName, object value)
        {
            try
            {
                // A call made while another write is pending is dropped, not queued. The step it
                // was meant to drive waits for a later trigger.
                if (!isWriteComplete)
                {
                    return;
                }

                isWriteComplete = false;
                // The lookup and write run on a pool task, so the caller, which is often an OPC
                // callback, is not blocked by AsyncWrite.
                Task task = new Task(() =>
                {
                    try
                    {
                        // The item is found by Name. If no item has that name, nothing is written.
                        Device.Item item = SyncGroup.DeviceItem.Where(n => n.Name == ItemName).FirstOrDefault();
                        if (item != null)
                        {
                            Dictionary<int, object> dic = new Dictionary<int, object>();
                            // The dictionary maps the item's server handle to the value and holds
                            // the single item for this write.
                            dic.Add(item.ServerHandle, value);
                            arrLog = new ArrayList();
                            arrLog.Add(group.Name + string.Format("=>Write {0} {1} 开始", ItemName, value));
                            OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                            isWriteComplete = false;
                            // The transaction ID encodes the direction. With a base TransactionID
                            // of 100, writing Start (client handle 1) with value 1 uses 101 and
                            // writing 0 uses 100. ReturnJudge treats an ID equal to the base as an
                            // OFF write.
                            SyncGroup.AsyncWrite(dic, value.ToString() == "1" ? group.TransactionID + item.ClientHandle : group.TransactionID);
                            arrLog = new ArrayList();
                            arrLog.Add(group.Name + string.Format("=>Write {0} {1} 结束", ItemName, value));
                            OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                        }
                    
                    }
                    catch (Exception ex)
                    {
                        // Reopens the gate when the write itself throws, so later steps can still
                        // write.
                        isWriteComplete = true;
                        OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// 异步写回调
        /// </summary>
        private void SyncGroup_AsyncWriteComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors)
        {
            try
            {
                // Reopens the write gate before the result is checked, so that any retry or next
                // step in ReturnJudge can write.
                isWriteComplete = true;
                // With an empty Errors array nothing happens, so an empty callback result moves
                // the sequence no further.
                if (Errors.Length > 0)
                {
                    int[] IntErrors = new int[Errors.Length];
                    Array.Copy(Errors, IntErrors, Errors.Length);

                    int[] IntClientHandles = new int[ClientHandles.Length];
                    Array.Copy(ClientHandles, IntClientHandles, ClientHandles.Length);

                    if (ClientHandles.Length > 0)
                    {
                        // Only the first client handle is used to name the item, which matches the
                        // one-item writes made by ItemWrite.
                        Device.Item TransactionItem = SyncGroup.DeviceItem.Where(n => n.ClientHandle == IntClientHandles[0]).FirstOrDefault();

                        // The write counts as successful only when every returned error code is 0;
                        // any non-zero code is treated as a failure.
                        if (IntErrors.Where(b => b != 0).Count() == 0)
                        {
                            ReturnJudge(TransactionID, TransactionItem.Name, false);
                        }
                        else {
                            ReturnJudge(TransactionID, TransactionItem.Name, true);
                        }
                    }
                    else {
                        arrLog = new ArrayList();
                        arrLog.Add(group.Name + "=>不会执行的代码,如果执行，程序有问题");
                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name); 
                    }
                }
                else {               
                   
                }
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// 返回判断
        /// </summary>
        private void ReturnJudge(int TransactionID,string TransactionName, bool Error)
        {
            try
            {
                // The branching runs on its own task and returns control to the OPC callback at
                // once. A follow-up ItemWrite may run after isWriteComplete is set again.
                Task task = new Task(() =>
                {
                    try
                    {
                        // Only Start and Request writes are acted on. A confirmed write to any
                        // other item is ignored.
                        switch (TransactionName)
                        {
                            case "Start":
                                // An ID equal to the base TransactionID is the Start OFF write
                                // that ends a run.
                                if (TransactionID == group.TransactionID)
                                {
                                    if (!Error)
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Start OFF Compete");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);                                      
                                    }
                                    else
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Start OFF Failed");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        
                                        // The OFF write is retried only while the run is active.
                                        // Once Start has been read back OFF, isRunning is false
                                        // and the retry stops.
                                        if (isRunning)
                                        {
                                            ItemWrite("Start", 0);  
                                        }
                                    }
                                }
                                else {
                                    if (!Error)
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Start ON Complete");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        // A confirmed Start ON is the step that raises Request.
                                        ItemWrite("Request", 1);                                        
                                    }
                                    else
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Start ON Failed");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        
                                        if (isRunning)
                                        {
                                            // A failed Start ON is retried with the same value for
                                            // as long as the run is active. No retry count limits
                                            // it.
                                            ItemWrite("Start", 1);  
                                        }
                                    }
                                }

                                break;
                            case "Request":                                
                                if (TransactionID == group.TransactionID)
                                {
                                    if (!Error)
                                    {                                       
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Request OFF Complete");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);                                        
                                        
                                        // After Request OFF is confirmed, Start is turned off only
                                        // if the PLC has already dropped Receive and Complete.
                                        // Otherwise PLCPointChange does it when they drop.
                                        RequestOFFJudge();
                                    }
                                    else
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Request OFF Failed");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        
                                        if (isRunning)
                                        {
                                            // Retries Request OFF while the run is active.
                                            ItemWrite("Request", 0);
                                        }
                                    }
                                }
                                else {
                                    // Request ON confirmed. The sequence now waits for the PLC to
                                    // set Receive and Complete, which arrives through DataChange.
                                    if (!Error)
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Request ON Complete");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);                                        
                                    }
                                    else
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Write Request ON Failed");
                                        OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        if (isRunning)
                                        {
                                            // Retries Request ON for as long as the run is active.
                                            ItemWrite("Request", 1);
                                        }
                                    }
                                }                                 
                                break;
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }
       
        /// <summary>
        /// 数据改变
        /// </summary>
        private void SyncGroup_DataChange(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps)
        {
            try
            {
                // An empty Qualities array, or any item whose quality is not GOOD, discards the
                // whole notification, so no signal is updated from a partly bad batch.
                if (Qualities.Length > 0)
                {
                    int[] intQualities = new int[Qualities.Length];
                    Array.Copy(Qualities, intQualities, Qualities.Length);
                    if (intQualities.Where(b => b != (int)ItemQuality.GOOD).Count() == 0)
                    {
                        if (ClientHandles.Length > 0 && ItemValues.Length>0)
                        {
                            int[] IntClientHandles = new int[ClientHandles.Length];
                            Array.Copy(ClientHandles, IntClientHandles, ClientHandles.Length);

                            bool[] BoolItemValues = new bool[ItemValues.Length];
                            // Values are copied into a bool array. Non-boolean values make the
                            // copy throw, and the exception is logged and the batch ignored.
                            Array.Copy(ItemValues, BoolItemValues, ItemValues.Length);                            

                            // Client handles are fixed: 1 is Start, 2 is Request, 3 is Receive and
                            // 4 is Complete. Other handles are skipped. Each assignment goes
                            // through a property setter, so only changed values trigger actions.
                            for (int i = 0; i < IntClientHandles.Length; i++)
                            {
                                switch (IntClientHandles[i])
                                {
                                    case 1:
                                        // Guards against a values array shorter than the handles
                                        // array.
                                        if (BoolItemValues.Length > i)
                                        {
                                            Start = BoolItemValues[i];
                                        }
                                        break;

                                    case 2:
                                        if (BoolItemValues.Length > i)
                                        {
                                            Request = BoolItemValues[i];
                                        }
                                        break;

                                    case 3:
                                        if (BoolItemValues.Length > i)
                                        {
                                            Receive = BoolItemValues[i];
                                        }
                                        break;

                                    case 4:
                                        if (BoolItemValues.Length > i)
                                        {
                                            Complete = BoolItemValues[i];
                                        }
                                        break;

                                }
                            }                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// PCStart触发动作
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="value">值</param>
        private void PCStartPointChange(string ItemName, bool value)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                // Start reading back OFF is what ends a run. The completion event is raised once,
                // because isRunning is cleared first, and it is not raised if no run was active.
                if (!value)
                {
                    arrLog = new ArrayList();
                    arrLog.Add(group.Name + string.Format("=>is Run {0}", isRunning));
                    OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                    if (isRunning)
                    {
                        isRunning = false;
                        // Raised on the DataChange thread. A subscriber that throws is caught by
                        // the catch below.
                        DeviceActionComplete("0");
                    }
                }
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// PCRequest触发动作
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="value">值</param>
        private void PCRequestPointChange(string ItemName, bool value)
        {
            // Request changes are only logged. The Request steps are driven from ReturnJudge and
            // PLCPointChange.
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// PLC触发动作
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="value">值</param>
        private void PLCPointChange(string ItemName, bool value)
        {
            try
            {
                // Both PLC signals ON means the PLC has taken the request, so Request is cleared.
                // The 100 ms sleep blocks this DataChange callback before the write is queued.
                if (Receive && Complete)
                {
                    System.Threading.Thread.Sleep(100);
                    //发送完成信号
                    ItemWrite("Request", 0);                    
                }
                else if (!Receive && !Complete)
                {
                    //关闭Start信号，流程结束
                    RequestOFFJudge();
                }


                arrLog = new ArrayList();
                arrLog.Add(group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);

                arrLog = new ArrayList();
                // Logs all four signals as currently read back, for tracing the sequence.
                arrLog.Add(group.Name + string.Format("=>Start{0}, Request:{1}, Receive:{2}, Complete:{3}",Start,Request,Receive,Complete));
                OPCDeviceService.Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// Writes Start OFF only when Receive and Complete both read OFF. It is reached both after
        /// Request OFF is confirmed and when the PLC drops both signals. If one of these calls
        /// finds a write pending, the write gate drops it.
        /// </summary>
        private void RequestOFFJudge()
        {
            try
            {
                if (!Receive && !Complete)
                {
                    //关闭Start信号，流程结束
                    ItemWrite("Start", 0);
                }               
            }
            catch (Exception ex)
            {
                OPCDeviceService.Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        public void Dispose()
        {
            // Removing a newly built delegate works because delegates with the same target and
            // method compare equal. After this no OPC callback reaches the object.
            SyncGroup.AsyncWriteComplete -= new Group.AsyncWriteCompleteEventHandler(SyncGroup_AsyncWriteComplete);
            SyncGroup.DataChange -= new Group.DataChangeEventHandler(SyncGroup_DataChange);
            // Reopens the gate so that a write left pending does not block a reused handshake.
            isWriteComplete = true;
            // isRunning is cleared before Start is set, so the Start setter's PCStartPointChange
            // call finds no active run and does not raise DeviceActionComplete.
            isRunning = false;//先停止，清理不报告动作完成
            // These assignments only change the mirrored values and log through their setters.
            // Nothing is written to the PLC.
            Start = false;
            Request = false;
        }


    }
}
