/*
 * Runs a four-signal handshake between the PC and a PLC over one OPC group. The PC raises Start,
 * then Request, and lowers them again as the PLC's Receive and Complete points change. Each write
 * goes through ItemWrite, which issues an OPC SyncWrite on a background worker, waits up to 6 s
 * for SyncGroup_SyncWriteComplete to mark it done in isWriteComplete, and retries once. Confirmed
 * writes reach ReturnJudge, which updates the PC-side flags and chains the next write.
 * SyncGroup_DataChange feeds Receive and Complete, whose setters decide when to lower Request and
 * Start, and the cycle ends with DeviceActionComplete("0") once Start is confirmed off.
 */
using OPCDeviceService.Device;
using OPCDeviceService.Log;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;

namespace OPCDeviceService.Handshake
{
	/// <summary>
	/// 该类定义了用上位机请求的握手信号类
	/// </summary>
	public class PCRequestHandshakeS : IDisposable
	{
		#region 组件标准事件
		/// <summary>
		/// 设备，动作组件的执行代理
		/// </summary>
		/// <param name="ActionEventArgs"></param>
        public delegate void DeviceActionEventArgs(object ActionEventArgs);
        /// <summary>
        /// 设备，动作组件的执行完成
        /// </summary>
        public event DeviceActionEventArgs DeviceActionComplete;
		#endregion
        #region 握手变量
        /// <summary>
        /// Reassigned to a fresh list before every log call, so each WriteReadmeLog call receives
        /// exactly one entry.
        /// </summary>
        [ThreadStatic] private static ArrayList arrLog;//每个线程一份，并发写日志时互不覆盖
        private bool _Start = false;
        /// <summary>
        /// Set only after the device confirms a Start write, and on Dispose; the setter just logs
        /// through PCPointChange, so changing it starts no further write.
        /// </summary>
        public bool Start
        {
            get
            {
                return _Start;
            }
            set
            {
                _Start = value;
                PCPointChange("Start", value);
            }
        }
        private bool _Request = false;
        /// <summary>
        /// Follows confirmed Request writes; PLCPointChange reads it together with Start to decide
        /// when Start may be lowered.
        /// </summary>
        public bool Request
        {
            get
            {
                return _Request;
            }
            set
            {
                _Request = value;
                PCPointChange("Request", value);
            }
        }
        private bool _Receive = false;
        /// <summary>
        /// Fed from client handle 3 in SyncGroup_DataChange; every assignment, even of an unchanged
        /// value, runs PLCPointChange and may start a write.
        /// </summary>
        public bool Receive
        {
            get
            {
                return _Receive;
            }
            set
            {
                _Receive = value;
                PLCPointChange("Receive", value);
            }
        }
        private bool _Complete = false;
        /// <summary>
        /// Fed from client handle 4; like Receive, every update re-evaluates the handshake in
        /// PLCPointChange.
        /// </summary>
        public bool Complete
        {
            get
            {
                return _Complete;
            }
            set
            {
                _Complete = value;
                PLCPointChange("Complete", value);
            }
        }
        #endregion
        #region OPC变量
        /// <summary>
        /// OPC组
        /// </summary>
        private Group SyncGroup;
        /// <summary>
        /// 原始组信息
        /// </summary>
        private OPCDeviceService.Device.Group group;
        /// <summary>
        /// 各次写入是否完成变量（键：点位名与写入值）
        /// </summary>
		private ConcurrentDictionary<string, bool> isWriteComplete = new ConcurrentDictionary<string, bool>();
		#endregion
		/// <summary>
		/// 设备类初始化
		/// </summary>
		public PCRequestHandshakeS(Server server, OPCDeviceService.Device.Group group)
		{
			this.group = group;
			// If creating or loading the OPC group throws, the error is only logged and the
			// instance is still returned, possibly without a SyncGroup.
			try
			{
				SyncGroup = new Group(server, group);
				//写数据回调
				SyncGroup.SyncWriteComplete += new Group.SyncWriteCompleteEventHandler(SyncGroup_SyncWriteComplete);
                //数据更新回调
                SyncGroup.DataChange += new Group.DataChangeEventHandler(SyncGroup_DataChange);
                //初始化读取
				SyncGroup.InitLoad();
			}
			catch (Exception ex)
			{
				Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
			}
		}
		#region 方法
		/// <summary>
		/// 动作组件的执行
		/// </summary>
		public void DeviceAction()
		{
			try
			{
				// At least four items are required; SyncGroup_DataChange reacts to client handles
				// 1 through 4.
				if (group != null && group.listItems != null && group.listItems.Count >= 4)
				{

                    arrLog = new ArrayList();
                    arrLog.Add(group.Name + "=>Run");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                    // Only the first write starts here; every later step is chained from
                    // ReturnJudge and PLCPointChange as confirmations and PLC values arrive.
                    ItemWrite("Start", 1);
                }
				else
				{
                    // Reports "1" when the group is not set up for the handshake, while a finished
                    // cycle reports "0" from ReturnJudge.
                    DeviceActionComplete("1");
				}
			}
			catch (Exception ex)
			{
				Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
			}
        }
        /// <summary>
        /// 根据字串名、字串值写入数据
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="value"></param>
        private void ItemWrite(string ItemName, object value, bool isRetry = false)
        {
            try
            {
                // The key joins point name and value, so Start with 1 gives "Start1".
                // SyncGroup_SyncWriteComplete rebuilds the same key from the transaction name and
                // ID, and setting it false here re-arms it for a repeated write of the same value.
                string write = ItemName + value;
                isWriteComplete[write] = false;
                // The task only launches a BackgroundWorker and then ends, so completion of the
                // write is tracked solely through isWriteComplete.
                Task dowork = new Task(() =>
                {
                    try
                    {
                        using (BackgroundWorker bgwWriteData = new BackgroundWorker())
                        {
                            bgwWriteData.DoWork += (send, args) =>
                            {
                                // A name not found in DeviceItem skips the write, so the wait
                                // below runs its full 6 s and one retry follows.
                                var m_item = SyncGroup.DeviceItem.Where(n => n.Name == ItemName).FirstOrDefault();
                                if (m_item != null)
                                {
                                    Dictionary<int, object> ddata = new Dictionary<int, object>();
                                    ddata.Add(m_item.ServerHandle, value);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + string.Format("=>Write {0} {1} 开始", ItemName, value));
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    // Writes of 1 use group.TransactionID plus the item's
                                    // ClientHandle, and other values use group.TransactionID
                                    // alone. With base 100 and ClientHandle 1, Start=1 goes out as
                                    // 101 and Start=0 as 100, which lets the completion handler
                                    // tell ON from OFF. The item name travels as the transaction
                                    // name.
                                    SyncGroup.SyncWrite(ddata, value.ToString() == "1" ? group.TransactionID + m_item.ClientHandle : group.TransactionID, m_item.Name);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + string.Format("=>Write {0} {1} 结束", ItemName, value));
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                }
                            };
                            bgwWriteData.RunWorkerCompleted += (send, args) =>
                            {
                                bgwWriteData.Dispose();
                            };
                            bgwWriteData.RunWorkerAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                });
                dowork.Start();
                // Polls the flag every 100 ms for at most 60 rounds, about 6 s. The calling thread
                // is held in Wait for that time, including the thread that raised DataChange when
                // the write comes from PLCPointChange.
                using (Task delay = new Task(() =>
                {
                    int x = 0;
                    while (x * 100 < 6000) //6s timeout
                    {
                        if (isWriteComplete[write])
                        {
                            return;
                        }
                        Thread.Sleep(100);
                        x++;
                    }
                }))
                {
                    delay.Start();

                    delay.Wait();

                    delay.Dispose();
                }

                // There is only one retry. The second call runs with isRetry true on its own
                // worker, so the caller is not held again, and if it also times out nothing
                // further is done.
                if (!isWriteComplete[write] && !isRetry)//未完成则重写一次
                {
                    using (BackgroundWorker b = new BackgroundWorker())
                    {
                        b.DoWork += (send, args) =>
                        {
                            ItemWrite(ItemName, value, true);
                        };
                        b.RunWorkerCompleted += (send, args) =>
                        {
                            b.Dispose();
                        };
                        b.RunWorkerAsync();
                    }
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }
		#endregion
		#region 设备组写数据回调
		/// <summary>
		/// 设备组写数据回调
		/// </summary>
		/// <param name="TransactionID">事务ID</param>
		/// <param name="TransactionName">传送的参数</param>
		/// <param name="NumItems">写入变量数</param>
		/// <param name="ServerHandles">服务端句柄</param>
		/// <param name="ItemValues">写入的值</param>
		/// <param name="Errors">写入是否成功</param>
		private void SyncGroup_SyncWriteComplete(int TransactionID, string TransactionName, int NumItems, ref Array ServerHandles, ref Array ItemValues, ref Array Errors)
		{
			try
			{
				// The write counts only when every returned error code is zero; an empty Errors
				// array confirms nothing, and the waiting ItemWrite times out.
				if (Errors.Length > 0)
				{
					int[] arrErrors = new int[Errors.Length];
                    Array.Copy(Errors, arrErrors, Errors.Length);
                    if (arrErrors.Where(b => b != 0).Count() == 0)
					{
						// Rebuilds the ItemWrite key: the base ID maps to value 0 and any other ID
						// to 1, so ID 101 for Start yields "Start1" and releases that wait before
						// ReturnJudge reacts.
						isWriteComplete[TransactionName + (TransactionID == group.TransactionID ? 0 : 1)] = true;
						ReturnJudge(TransactionID, TransactionName);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
			}
		}
		/// <summary>
		/// 返回时的动作判断处理
		/// </summary>
		/// <param name="TransactionID">事务ID</param>
		/// <param name="TransactionName">传送的参数</param>
		private void ReturnJudge(int TransactionID, string TransactionName)
		{
			try
			{
                // Runs on its own task, so the completion callback returns without waiting for any
                // follow-up write in ItemWrite.
                Task dowork = new Task(() =>
                {
                    try
                    {
                        switch (TransactionName)
                        {
                            case "Start":
                                // Start confirmed OFF ends the cycle: the flag is cleared and
                                // DeviceActionComplete reports "0".
                                if (TransactionID == group.TransactionID)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Write Start OFF Compete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    Start = false;
                                    DeviceActionComplete("0");
                                }
                                else
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Write Start ON Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    Start = true;
                                    // Start confirmed ON chains straight into raising Request.
                                    ItemWrite("Request", 1);
                                }
                                break;
                            case "Request":
                                // Request only updates the flag here; lowering Start afterwards is
                                // left to PLCPointChange on the next Receive or Complete update.
                                if (TransactionID == group.TransactionID)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Write Request OFF Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    Request = false;
                                }
                                else
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Write Request ON Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    Request = true;
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                });
                dowork.Start();
            }
			catch (Exception ex)
			{
				Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
			}
		}
		
		/// <summary>
		/// 读取信息回调
		/// </summary>
        /// <param name="TransactionID"></param>
        /// <param name="NumItems"></param>
		/// <param name="ClientHandles">客户端句柄</param>
		/// <param name="ItemValues"></param>
		/// <param name="Qualities"></param>
		/// <param name="TimeStamps"></param>
		private void SyncGroup_DataChange(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps)
		{
			try
			{
				if (Qualities.Length > 0)
				{
					int[] arrQualities = new int[Qualities.Length];
                    Array.Copy(Qualities, arrQualities, Qualities.Length);
                    // An update with any quality other than GOOD is dropped whole, including its
                    // good items.
                    if (arrQualities.Where(b => b != (int)ItemQuality.GOOD).Count() == 0)
                    {
                        if (ClientHandles.Length > 0 && ItemValues.Length > 0)
                        {
                            int[] arrClientHandles = new int[ClientHandles.Length];
                            Array.Copy(ClientHandles, arrClientHandles, ClientHandles.Length);
                            // Values are copied into a bool array, so these points are treated as
                            // booleans; values that cannot be copied as bool throw and are only
                            // logged.
                            bool[] arrItemValues = new bool[ItemValues.Length];
                            Array.Copy(ItemValues, arrItemValues, ItemValues.Length);
                            for (int i = 0; i < arrClientHandles.Length; i++)
                            {
                                // Handles 1 and 2 are matched but change nothing; only 3 (Receive)
                                // and 4 (Complete) feed the handshake, and other handles are
                                // ignored.
                                switch (arrClientHandles[i])
                                {
                                    ///心跳
                                    case 1:
                                        if (arrItemValues.Length > i)
                                        {
                                        }
                                        break;
                                    ///初始化
                                    case 2:
                                        if (arrItemValues.Length > i)
                                        {
                                        }
                                        break;
                                    ///接收
                                    case 3:
                                        if (arrItemValues.Length > i)
                                        {
                                            Receive = arrItemValues[i];
                                        }
                                        break;
                                    ///完成
                                    case 4:
                                        if (arrItemValues.Length > i)
                                        {
                                            Complete = arrItemValues[i];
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
				Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
			}
		}
        /// <summary>
        /// Only logs; a change to a PC-side flag never starts a write itself.
        /// </summary>
        private void PCPointChange(string ItemName, bool value)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// Decides the PC's next step on each PLC update. With Receive and Complete both true it
        /// lowers Request; otherwise, if Request is already off while Start is on, it lowers Start.
        /// For example, once Request is confirmed off, the PLC dropping Receive gives
        /// Receive=false, Request=false and Start=true, so Start=0 is written.
        /// </summary>
        private void PLCPointChange(string ItemName, bool value)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(group.Name + string.Format("=>{0} {1} Compete", ItemName, value));
                Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                arrLog = new ArrayList();
                arrLog.Add(group.Name + string.Format("=>Start{0}, Request:{1}, Receive:{2}, Complete:{3}", Start, Request, Receive, Complete));
                Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                // Rechecked on every call, so each further update while both stay true writes
                // Request 0 again.
                if (Receive && Complete)
                {
                    ItemWrite("Request", 0);
                }
                else if(!Request && Start)
                {
                    ItemWrite("Start", 0);
                }
                
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

		/// <summary>
		/// Detaches both handlers, then marks every pending write as done so any ItemWrite still
		/// polling stops early and skips its retry; resetting Start and Request afterwards only
		/// logs.
		/// </summary>
		public void Dispose()
		{
			SyncGroup.SyncWriteComplete -= new Group.SyncWriteCompleteEventHandler(SyncGroup_SyncWriteComplete);
			SyncGroup.DataChange -= new Group.DataChangeEventHandler(SyncGroup_DataChange);
			foreach (string write in isWriteComplete.Keys)
			{
				isWriteComplete[write] = true;
			}
            Start = false;
            Request = false;
		}
        #endregion
    }
}
