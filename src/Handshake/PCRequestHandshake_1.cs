/*
 * Drives a four-signal OPC handshake for one device group: Start ON, then Request ON, then wait
 * for Receive ON, then Request OFF, then wait for Complete OFF, then Start OFF, and finally raise
 * DeviceActionComplete("0"). Control never runs as one straight sequence. Each step issues an
 * asynchronous OPC write or read and returns. The next step starts only from the write or read
 * completion callback, which tells the steps apart by the returned client handle and the
 * transaction ID. AsyncWrite and AsyncRead each block their worker for up to about 6 s, polling a
 * shared completion flag that the callbacks set, and they retry once on timeout. Dispose forces
 * those flags true, stops the re-read loop and writes Start and Request back to 0.
 */
using OPCAutomation;
using OPCDeviceService.Device;
using OPCDeviceService.Log;
using OPCDeviceService.Service;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace OPCDeviceService.Handshake
{
    /// <summary>
    /// The handshake state lives in the instance: the group, its items and the four client handles.
    /// The callbacks compare incoming handles against those four values. Write completion is
    /// tracked per key of the form "TransactionID,ClientHandle", while read completion is tracked
    /// by the single isReadComplete flag. Example handles used below: group.TransactionID 100,
    /// Start 1, Request 2, Receive 3, Complete 4.
    /// </summary>
    public class PCRequestHandshake_1 : IDisposable
    {
        /// <summary>
        /// 握手动作线程回调委托
        /// </summary>
        /// <param name="ActionEventArgs"></param>
        public delegate void DeviceActionEventArgs(object ActionEventArgs);

        /// <summary>
        /// 握手动作线程回调事件
        /// </summary>
        public event DeviceActionEventArgs DeviceActionComplete;

        private Server server = null;

        /// <summary>
        /// 所属组
        /// </summary>
        private Device.Group group;

        /// <summary>
        /// 设备变量
        /// </summary>
        public Item[] DeviceItem;

        /// <summary>
        /// 组对象
        /// </summary>
        private OPCGroup opcGroup = null;

        /// <summary>
        /// OPC项
        /// </summary>
        public OPCItem[] OPCItem;

        /// <summary>
        /// OPC项集合
        /// </summary>
        private OPCItems OPCItems = null;

        /// <summary>
        /// 启动Client句柄值
        /// </summary>
        private int StartClientHandle = 0;

        /// <summary>
        /// 请求Client句柄值
        /// </summary>
        private int RequestClientHandle = 0;

        /// <summary>
        /// 接收Client句柄值
        /// </summary>
        private int ReceiveClientHandle = 0;

        /// <summary>
        /// 完成Client句柄值
        /// </summary>
        private int CompleteClientHandle = 0;

        /// <summary>
        /// 日志记录
        /// </summary>
        [ThreadStatic] private static ArrayList arrLog;//每个线程一份，并发写日志时互不覆盖

        /// <summary>
        /// 各次写入起始与请求是否完成（键：事务ID与首个条目的Client句柄）
        /// </summary>
        private ConcurrentDictionary<string, bool> isWriteComplete = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// 是否读取接收与完成完成
        /// </summary>
        private bool isReadComplete = false;

        /// <summary>
        /// 是否倒计时执行读取逻辑
        /// </summary>
        private bool isCountdownItemRead = false;

        /// <summary>
        /// 握手动作
        /// </summary>
        public void DeviceAction()
        {
            try
            {
                // Four items are needed for Start, Request, Receive and Complete. With a null
                // group, a null list or fewer than four items, nothing is written and the event
                // reports "1" at once.
                if (group != null && group.listItems != null && group.listItems.Count >= 4)
                {
                    // This flag lets CountdownItemRead keep re-reading Receive or Complete.
                    // Dispose clears it to end that loop.
                    isCountdownItemRead = true;
                    //写动作开始
                    arrLog = new ArrayList();
                    // arrLog is [ThreadStatic], so on a new thread it starts null. That is why
                    // every use assigns a fresh ArrayList before adding to it.
                    arrLog.Add(group.Name + "=>Start ON");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                    // Only the first write is issued here. Every later step is started from
                    // opcGroup_AsyncWriteComplete or opcGroup_AsyncReadComplete.
                    ItemWrite("Start", 1);
                }
                else
                {
                    // "1" means the handshake did not run. The successful path reports "0" after
                    // Start OFF completes.
                    DeviceActionComplete("1");
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        #region 异步写

        #region 启动项写入任务
        /// <summary>
        /// 启动项写入任务
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="value"></param>
        private void ItemWrite(string ItemName, object value)
        {
            try
            {
                // The write runs on a Task plus BackgroundWorker, so ItemWrite returns at once.
                // Its callers are often completion callbacks, and they would otherwise be held for
                // AsyncWrite's wait of up to 6 s.
                Task task = new Task(() => {
                    try
                    {
                        using (BackgroundWorker backgroundWorker = new BackgroundWorker())
                        {
                            backgroundWorker.DoWork += new DoWorkEventHandler(
                                delegate (object send, DoWorkEventArgs args)
                                {
                                    // If no item has this name, nothing is written and nothing is
                                    // logged, so the handshake simply stops at this step.
                                    Item item = DeviceItem.Where(n => n.Name == ItemName).FirstOrDefault();
                                    if (item != null)
                                    {
                                        Dictionary<int, object> ServerHandlesValues = new Dictionary<int, object>();
                                        ServerHandlesValues.Add(item.ServerHandle, value);
                                        // A value of 1 gets group.TransactionID plus the item's
                                        // client handle, and any other value gets
                                        // group.TransactionID alone. Example: Start ON uses
                                        // 100+1=101 and Start OFF uses 100. The write callback
                                        // uses this difference to tell ON from OFF.
                                        AsyncWrite(ServerHandlesValues, value.ToString() == "1" ? group.TransactionID + item.ClientHandle : group.TransactionID, item.Name);
                                    }
                                }
                            );

                            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                                delegate (object send, RunWorkerCompletedEventArgs args) { backgroundWorker.Dispose(); });

                            backgroundWorker.RunWorkerAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                }
                );

                task.Start();
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        } 
        #endregion

        #region 同步写取消任务
        /// <summary>
        /// 同步写取消任务
        /// </summary>
        private void ItemWriteDispose()
        {
            try
            {
                Task task = new Task(() => {
                    try
                    {
                        using (BackgroundWorker backgroundWorker = new BackgroundWorker())
                        {
                            backgroundWorker.DoWork += new DoWorkEventHandler(
                                delegate (object send, DoWorkEventArgs args)
                                {
                                    // Both Start and Request must exist. If either is missing, the
                                    // reset write is skipped entirely.
                                    Item itemStart = DeviceItem.Where(n => n.Name == "Start").FirstOrDefault();
                                    Item itemRequest = DeviceItem.Where(n => n.Name == "Request").FirstOrDefault();
                                    if (itemStart != null && itemRequest != null)
                                    {
                                        Dictionary<int, object> ServerHandlesValues = new Dictionary<int, object>();
                                        ServerHandlesValues.Add(itemStart.ServerHandle, 0);
                                        ServerHandlesValues.Add(itemRequest.ServerHandle, 0);
                                        // Both items go in one two-item write. Example transaction
                                        // ID: 100+1+2=103, with completion key "103,1". Because
                                        // NumItems is 2, the callback never treats this write as a
                                        // Start step.
                                        AsyncWrite(ServerHandlesValues, group.TransactionID + itemStart.ClientHandle + RequestClientHandle, "Start_Request");
                                    }
                                }
                            );

                            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                                delegate (object send, RunWorkerCompletedEventArgs args) { backgroundWorker.Dispose(); });

                            backgroundWorker.RunWorkerAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                }
                );

                task.Start();
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        } 
        #endregion

        /// <summary>
        /// 异步写入
        /// </summary>
        /// <param name="ServerHandlesValues">写入的ServerHandle，对应的写入值</param>
        /// <param name="TransactionID">传输ID</param>
        /// <param name="ItemName">写入的项名称</param>
        public void AsyncWrite(Dictionary<int, object> ServerHandlesValues, int TransactionID, string ItemName, bool isRetry = false)
        {
            Array Errors;

            int iActual;

            try
            {
                // The completion key pairs the transaction ID with the client handle of the first
                // dictionary entry. Example: Start ON gives "101,1", and Request OFF gives
                // "100,2". The callback rebuilds the same string from the first returned client
                // handle.
                string write = TransactionID + "," + DeviceItem.First(n => n.ServerHandle == ServerHandlesValues.ElementAt(0).Key).ClientHandle;
                // The key is reset before issuing the write, so a true left over from an earlier
                // write with the same ID and handle cannot end this wait early. The retry call
                // resets it again.
                isWriteComplete[write] = false;
                if (opcGroup.IsSubscribed == true)
                {
                    // Index 0 is a placeholder, so real handles and values start at index 1. This
                    // matches the 1-based arrays of the OPC Automation interface.
                    int[] ServerHandles = new int[ServerHandlesValues.Count + 1];
                    object[] Values = new object[ServerHandlesValues.Count + 1];
                    ServerHandles[0] = 0;
                    Values[0] = "";
                    for (int i = 0; i < ServerHandlesValues.Count; i++)
                    {
                        ServerHandles[i + 1] = ServerHandlesValues.ElementAt(i).Key;
                        Values[i + 1] = ServerHandlesValues.ElementAt(i).Value;
                    }

                    Array ServerHandlesArray = ServerHandles;
                    Array ValuesArray = Values;

                    // The count passed excludes the placeholder slot. Example: one entry gives
                    // arrays of length 2 and a count of 1.
                    opcGroup.AsyncWrite(ServerHandlesValues.Count, ref ServerHandlesArray, ref ValuesArray, out Errors, TransactionID, out iActual);
                }
                else
                {
                    // If the group is not subscribed, nothing is written. Execution still falls
                    // through to the full 6 s wait and the single retry, because no callback will
                    // mark the key.
                    arrLog = new ArrayList();
                    arrLog.Add("当前group不支持异步写");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                }

                //轮询检测是否被异步写入任务释放，最长6s
                Task task = new Task(() =>
                {
                    // The loop condition is i*100 < 6000, so there are at most 60 passes of 100 ms
                    // each, about 6 s. The loop exits early once the write callback sets the key
                    // true or Dispose does.
                    for (int i = 0; i * 100 < 30 * 200; i++)
                    {
                        if (isWriteComplete[write])
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
                    );

                using (task)
                {
                    task.Start();
                    // Wait blocks the calling worker thread until the polling task ends.
                    // AsyncWrite therefore returns only after completion or timeout.
                    task.Wait();
                    task.Dispose();
                }

                //判断异步写取消任务，未完成则重写一次
                if (!isWriteComplete[write] && !isRetry)
                {
                    using (BackgroundWorker backgroundWorker = new BackgroundWorker())
                    {
                        backgroundWorker.DoWork += new DoWorkEventHandler(
                            delegate (object send, DoWorkEventArgs args)
                            {
                                AsyncWrite(ServerHandlesValues, TransactionID, ItemName, true);
                            }
                        );

                        backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                            delegate (object send, RunWorkerCompletedEventArgs args) { backgroundWorker.Dispose(); });

                        backgroundWorker.RunWorkerAsync();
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

        /// <summary>
        /// 异步写回调
        /// </summary>
        /// <param name="TransactionID"></param>
        /// <param name="NumItems"></param>
        /// <param name="ClientHandles"></param>
        /// <param name="Errors"></param>
        private void opcGroup_AsyncWriteComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors)
        {
            try
            {
                // The write counts as done only if every returned error code is 0. If any error is
                // nonzero, no key is marked and no step advances, so the writer times out and
                // retries once.
                if (Errors.Length > 0)
                {
                    int[] errors = new int[Errors.Length];
                    Array.Copy(Errors, errors, Errors.Length);
                    if (errors.Where(b => b != 0).Count() == 0)
                    {
                        if (ClientHandles.Length > 0)
                        {
                            int[] clientHandles = new int[ClientHandles.Length];
                            Array.Copy(ClientHandles, clientHandles, ClientHandles.Length);
                            int clientHandle = clientHandles[0];
                            // This marks the same "TransactionID,ClientHandle" key that AsyncWrite
                            // polls, ending its wait.
                            isWriteComplete[TransactionID + "," + clientHandle] = true;
                            //启动写命令成功回调
                            if (clientHandle == StartClientHandle && NumItems == 1)
                            {
                                //写启动OFF成功
                                if (TransactionID == group.TransactionID)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Start OFF Compete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    DeviceActionComplete("0");
                                }
                                //写启动ON成功
                                else if (TransactionID == group.TransactionID + StartClientHandle)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Start ON Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Request ON");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    // Start ON is confirmed, so the handshake moves on to raising
                                    // Request. The Request write gets transaction 100+2=102 in the
                                    // example.
                                    ItemWrite("Request", 1);
                                }
                            }
                            //请求写命令成功回调
                            else if (clientHandle == RequestClientHandle)
                            {
                                //写请求OFF成功
                                if (TransactionID == group.TransactionID)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Request OFF Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Get Complete OFF");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    // After Request drops, the handshake waits for the device to
                                    // clear Complete. The read uses transaction 100+4=104 in the
                                    // example.
                                    ItemRead("Complete");
                                }
                                //写请求ON成功
                                else if (TransactionID == group.TransactionID + RequestClientHandle)
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Request ON Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Get Receive ON");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    // After Request rises, the handshake polls Receive until the
                                    // device sets it.
                                    ItemRead("Receive");
                                }
                            }
                            else
                            {
                                // This branch handles every other first handle or transaction
                                // combination, including the two-item reset write whose first
                                // returned handle is Start's. It only logs and does not advance
                                // the handshake.
                                arrLog = new ArrayList();
                                arrLog.Add(group.Name + "=>Start Request OFF Dispose Complete");
                                Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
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
        #endregion

        #region 异步读
        #region 异步读取任务
        /// <summary>
        /// 异步读取任务
        /// </summary>
        /// <param name="ItemName"></param>
        private void ItemRead(string ItemName)
        {
            try
            {
                // The read is offloaded like ItemWrite, so callbacks calling ItemRead are not held
                // for AsyncRead's wait of up to 6 s.
                Task task = new Task(() => {
                    try
                    {
                        using (BackgroundWorker backgroundWorker = new BackgroundWorker())
                        {
                            backgroundWorker.DoWork += new DoWorkEventHandler(
                                delegate (object send, DoWorkEventArgs args)
                                {
                                    Item item = DeviceItem.Where(n => n.Name == ItemName).FirstOrDefault();
                                    if (item != null)
                                    {
                                        int[] ServerHandles = new int[] { item.ServerHandle };
                                        // The read transaction ID is group.TransactionID plus the
                                        // item's client handle, for example 103 for Receive. The
                                        // read callback dispatches on the returned client handle
                                        // alone, not on this ID.
                                        AsyncRead(ServerHandles, group.TransactionID + item.ClientHandle, ItemName);
                                    }
                                }
                            );

                            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                                delegate (object send, RunWorkerCompletedEventArgs args) { backgroundWorker.Dispose(); });

                            backgroundWorker.RunWorkerAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                }
                );

                task.Start();
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }
        #endregion
        /// <summary>
        /// 异步读取
        /// </summary>
        /// <param name="ServerHandles"></param>
        /// <param name="TransactionID"></param>
        /// <param name="ItemName"></param>
        public void AsyncRead(int[] ServerHandles, int TransactionID, string ItemName, bool isRetry = false)
        {
            Array Errors;
            int[] arrayServerHandles;
            int i;
            int iActual;
            try
            {
                // Every read shares this one flag. Any read callback that arrives with all-GOOD
                // qualities ends the current wait, whichever item it was for.
                isReadComplete = false;
                if (opcGroup.IsSubscribed == true)
                {
                    // Index 0 is a placeholder so the handles sit at 1-based positions. The count
                    // passed is the real number of handles.
                    arrayServerHandles = new int[ServerHandles.Count() + 1];
                    arrayServerHandles[0] = 0;
                    for (i = 0; i < ServerHandles.Length; i++)
                    {
                        arrayServerHandles[i + 1] = ServerHandles[i];
                    }
                    Array ServerHandlesArray = arrayServerHandles;
                    opcGroup.AsyncRead(ServerHandles.Count(), ref ServerHandlesArray, out Errors, TransactionID, out iActual);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("当前group不支持异步读取");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                }

                //轮询检测是否被异步读取任务释放，最长6s
                Task task = new Task(() =>
                {
                    for (int j = 0; j * 100 < 30 * 200; j++)
                    {
                        if (isReadComplete)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
                    );

                using (task)
                {
                    task.Start();
                    task.Wait();
                    task.Dispose();
                }

                //判断异步读取任务，未完成则重读一次
                if (!isReadComplete && !isRetry)
                {
                    using (BackgroundWorker backgroundWorker = new BackgroundWorker())
                    {
                        backgroundWorker.DoWork += new DoWorkEventHandler(
                            delegate (object send, DoWorkEventArgs args)
                            {
                                AsyncRead(ServerHandles, TransactionID, ItemName, true);
                            }
                        );

                        backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                            delegate (object send, RunWorkerCompletedEventArgs args) { backgroundWorker.Dispose(); });

                        backgroundWorker.RunWorkerAsync();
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

        /// <summary>
        /// 异步读取回调
        /// </summary>
        /// <param name="TransactionID"></param>
        /// <param name="NumItems"></param>
        /// <param name="ClientHandles"></param>
        /// <param name="ItemValues"></param>
        /// <param name="Qualities"></param>
        /// <param name="TimeStamps"></param>
        private void opcGroup_AsyncReadComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors)
        {
            try
            {
                if (Qualities.Length > 0)
                {
                    int[] qualities = new int[Qualities.Length];
                    Array.Copy(Qualities, qualities, Qualities.Length);
                    // Every quality must equal GOOD. Otherwise the flag stays false and AsyncRead
                    // times out and retries once.
                    if (qualities.Where(b => b != (int)ItemQuality.GOOD).Count() == 0)
                    {
                        // The flag is set before the value is inspected, so a read that returns
                        // Receive false or Complete true still counts as finished.
                        isReadComplete = true;
                        if (ClientHandles.Length > 0)
                        {
                            int[] clientHandles = new int[ClientHandles.Length];
                            Array.Copy(ClientHandles, clientHandles, ClientHandles.Length);
                            int clientHandle = clientHandles[0];
                            //读取接收变量成功
                            if (clientHandle == ReceiveClientHandle)
                            {
                                if (ItemValues.Length > 0)
                                {
                                    bool[] receivesValues = new bool[ItemValues.Length];
                                    // Array.Copy unboxes each value into bool[]. A non-boolean
                                    // value makes the copy throw, and the catch only logs it, so
                                    // the handshake stops there.
                                    Array.Copy(ItemValues, receivesValues, ItemValues.Length);
                                    //检查确认接收成功
                                    if (receivesValues[0])
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Get Receive ON Complete");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Request OFF");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        ItemWrite("Request", 0);
                                    }
                                    else
                                    {
                                        // Receive is not yet on, so Receive is read again after a
                                        // 200 ms pause. This repeats until it turns on or Dispose
                                        // clears isCountdownItemRead.
                                        CountdownItemRead("Receive");
                                    }
                                }
                            }
                            //读取完成变量成功
                            else if (clientHandle == CompleteClientHandle)
                            {
                                if (ItemValues.Length > 0)
                                {
                                    bool[] completeValues = new bool[ItemValues.Length];
                                    Array.Copy(ItemValues, completeValues, ItemValues.Length);
                                    //检查确认完成成功
                                    if (completeValues[0])
                                    {
                                        // Complete is still on, so polling continues at 200 ms
                                        // intervals until it drops.
                                        CountdownItemRead("Complete");
                                    }
                                    else
                                    {
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Get Complete OFF Complete");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Start OFF");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        // This is the last write. Its completion callback
                                        // (transaction 100, handle Start) raises
                                        // DeviceActionComplete("0").
                                        ItemWrite("Start", 0);
                                    }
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
        /// 倒计时读取
        /// </summary>
        /// <param name="ItemName"></param>
        private void CountdownItemRead(string ItemName)
        {
            try
            {
                using (BackgroundWorker backgroundWorker = new BackgroundWorker())
                {
                    backgroundWorker.DoWork += new DoWorkEventHandler(
                        delegate (object send, DoWorkEventArgs args)
                        {
                            // The flag is checked before the 200 ms sleep. A Dispose that happens
                            // during the sleep still lets one more read go out.
                            if (isCountdownItemRead)
                            {
                                Thread.Sleep(200);
                                ItemRead(ItemName);
                            }
                        }
                    );

                    backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                        delegate (object send, RunWorkerCompletedEventArgs args) { backgroundWorker.Dispose(); });

                    backgroundWorker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// 组数值变化回调
        /// </summary>
        /// <param name="TransactionID"></param>
        /// <param name="NumItems"></param>
        /// <param name="ClientHandles"></param>
        /// <param name="ItemValues"></param>
        /// <param name="Qualities"></param>
        /// <param name="TimeStamps"></param>
        private void opcGroup_DataChange(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps)
        {
        }


        #endregion

        public void Dispose()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so assigning values inside the loop is
            // allowed. Setting every key true releases any AsyncWrite still polling.
            foreach (string write in isWriteComplete.Keys)
            {
                isWriteComplete[write] = true;
            }
            // This releases a pending AsyncRead wait.
            isReadComplete = true;
            // Clearing this flag stops CountdownItemRead from starting further reads.
            isCountdownItemRead = false;
            arrLog = new ArrayList();
            arrLog.Add(group.Name + "=>Start Request OFF Dispose");
            Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
            // The reset runs in the background as one two-item write of 0 to Start and Request.
            // Its completion is only logged, by the final else in the write callback.
            ItemWriteDispose();
        }
    }

}
