/*
 * Drives a four-signal handshake with a device through an OPC Automation group. It raises Start,
 * then raises Request, polls Receive until it reads true, drops Request, polls Complete until it
 * reads false, drops Start, and finally raises DeviceActionComplete with "0". Each step is an
 * asynchronous OPC write or read, and the completion callbacks choose the next step from the first
 * client handle they report and from a transaction ID that encodes the item and whether the write
 * was ON or OFF. Writes and reads are pushed onto a Task that starts a BackgroundWorker, so
 * callbacks return at once while AsyncWrite or AsyncRead blocks up to six seconds waiting for its
 * own completion and retries once. Pending-write flags live in a concurrent dictionary, all reads
 * share one flag, and Dispose ends every wait and poll before clearing Start and Request together.
 */
using OPCDeviceService.Device;
using OPCDeviceService.Log;
using OPCDeviceService.Xml;
using OPCAutomation;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OPCGroup = OPCAutomation.OPCGroup;
using OPCItem = OPCAutomation.OPCItem;
using OPCItems = OPCAutomation.OPCItems;
using OPCGroups = OPCAutomation.OPCGroups;

namespace OPCDeviceService.Handshake
{
    /// <summary>
    /// PC请求（异步）握手
    /// </summary>
    public class PCRequestHandshakeA : IDisposable
    {
        public delegate void DeviceActionEventArgs(object ActionEventArgs);
        /// <summary>
        /// Listeners receive a string code: "0" once the final Start OFF write is confirmed, and
        /// "1" when DeviceAction finds the group has fewer than four items.
        /// </summary>
        public event DeviceActionEventArgs DeviceActionComplete = null;

        private Server server;
        /// <summary>
        /// group supplies Name for every log line and TransactionID, the base from which every
        /// write and read ID in this class is derived.
        /// </summary>
        private Device.Group group;

        /// <summary>
        /// Device items copied from the loaded Group; lookups by Name here give the client and
        /// server handles used for each read and write.
        /// </summary>
        public Item[] DeviceItem;

        private OPCGroup opcGroup;

        public OPCItem[] OPCItem;
        private OPCItems OPCItems;

        /// <summary>
        /// Client handles of the four handshake items, looked up by name once in the constructor.
        /// The callbacks compare them against the first reported handle to tell which step
        /// finished.
        /// </summary>
        private int StartClientHandle;
        private int RequestClientHandle;
        private int ReceiveClientHandle;
        private int CompleteClientHandle;

        /// <summary>
        /// Because the field starts null on any thread that has not set it, every use assigns a
        /// fresh list before adding to it.
        /// </summary>
        [ThreadStatic] private static ArrayList arrLog;//每个线程一份，并发写日志时互不覆盖

        /// <summary>
        /// AsyncWrite sets its key false before sending, the write callback sets it true, and
        /// Dispose sets every key true. Separate keys let the clear write from Dispose wait
        /// alongside a flow write without either ending the other's wait.
        /// </summary>
        private ConcurrentDictionary<string, bool> isWriteComplete = new ConcurrentDictionary<string, bool>();//各次写入是否完成（键：事务ID与首个条目的Client句柄）
        /// <summary>
        /// One flag for all reads. AsyncRead clears it, and any read callback whose qualities are
        /// all good sets it, so whichever read is waiting sees that change.
        /// </summary>
        private bool isReadComplete;

        /// <summary>
        /// Gates CountdownItemRead. DeviceAction sets it true, and Dispose sets it false so that
        /// queued polls stop issuing further reads.
        /// </summary>
        private bool isCountdownItemRead;

        /// <summary>
        /// 初始化：由Group创建OPC组与条目，并订阅OPC组事件
        /// </summary>
        public PCRequestHandshakeA(Server server, Device.Group group)
        {
            // If any of the four names is missing, FirstOrDefault yields null and the ClientHandle
            // access throws. The exception is logged, and the handle fields not yet assigned keep
            // their default of 0.
            try
            {
                this.server = server;
                this.group = group;
                Group opc = new Group(server, group);
                opc.InitLoad();
                opcGroup = opc.opcGroup;
                OPCItem = opc.OPCItem;
                DeviceItem = opc.DeviceItem;
                OPCItems = opcGroup.OPCItems;
                // Handlers are attached here, before DeviceAction can issue the first write, so
                // the first completion has a receiver.
                opcGroup.AsyncWriteComplete += new DIOPCGroupEvent_AsyncWriteCompleteEventHandler(opcGroup_AsyncWriteComplete);
                opcGroup.AsyncReadComplete += new DIOPCGroupEvent_AsyncReadCompleteEventHandler(opcGroup_AsyncReadComplete);
                opcGroup.DataChange += new DIOPCGroupEvent_DataChangeEventHandler(opcGroup_DataChange);
                StartClientHandle = DeviceItem.Where(n => n.Name == "Start").FirstOrDefault().ClientHandle;
                RequestClientHandle = DeviceItem.Where(n => n.Name == "Request").FirstOrDefault().ClientHandle;
                ReceiveClientHandle = DeviceItem.Where(n => n.Name == "Receive").FirstOrDefault().ClientHandle;
                CompleteClientHandle = DeviceItem.Where(n => n.Name == "Complete").FirstOrDefault().ClientHandle;
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }


        /// <summary>
        /// 执行
        /// </summary>
        public void DeviceAction()
        {
            try
            {
                // Four items are needed, for Start, Request, Receive and Complete. Only the count
                // is checked here, not the names.
                if (group != null && group.listItems != null && group.listItems.Count >= 4)
                {
                    //写入启动标志位
                    isCountdownItemRead = true;
                    arrLog = new ArrayList();
                    arrLog.Add(group.Name + "=>Start ON");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                    // Returns at once. Every later step of the handshake is started from the write
                    // and read completion callbacks.
                    ItemWrite("Start", 1);//异步启动写
                }
                else
                {
                    // Code "1" reports that the group cannot run the handshake, and no write is
                    // attempted.
                    DeviceActionComplete("1");//返回异常
                }
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 写指定点位
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="value"></param>
        private void ItemWrite(string ItemName, object value)
        {
            try
            {
                // The Task and the BackgroundWorker inside it move the lookup and AsyncWrite off
                // the caller. This matters because AsyncWrite blocks up to six seconds and
                // ItemWrite is called from inside OPC completion callbacks.
                Action action = () =>
                {
                    try
                    {
                        BackgroundWorker bw = new BackgroundWorker();//用来循环检测
                        try
                        {
                            bw.DoWork += new DoWorkEventHandler((send, args) =>
                            {
                                Device.Item ItemStart = DeviceItem.Where(n => n.Name == ItemName).FirstOrDefault();
                                // An unknown name writes nothing, and no completion callback
                                // follows.
                                if (ItemStart != null)
                                {
                                    Dictionary<int, object> ServerHandlesValues = new Dictionary<int, object>();
                                    ServerHandlesValues.Add(ItemStart.ServerHandle, value);
                                    // The transaction ID encodes direction. A value whose text is
                                    // "1" adds the item's client handle, while any other value
                                    // uses the bare group ID. With TransactionID 500 and Start
                                    // handle 1, Start ON goes out as 501 and Start OFF as 500,
                                    // which is how opcGroup_AsyncWriteComplete tells them apart.
                                    AsyncWrite(ServerHandlesValues/*异步写入组集合*/, value.ToString() == "1" ? group.TransactionID + ItemStart.ClientHandle : group.TransactionID/*启动时添加事务ID*/, ItemName);
                                }
                            });
                            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((send, args) =>
                            {
                                bw.Dispose();//释放资源
                            });
                            bw.RunWorkerAsync();
                        }
                        finally
                        {
                            if (bw != null)
                                bw.Dispose();
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
                    }
                };
                Task task_Start = new Task(action);
                task_Start.Start();
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 清理时直接写两个点位
        /// </summary>
        private void ItemWriteDispose()
        {
            try
            {
                Action action = () =>
                {
                    try
                    {
                        BackgroundWorker bw = new BackgroundWorker();//用来循环检测
                        try
                        {
                            bw.DoWork += new DoWorkEventHandler((send, args) =>
                            {
                                // Start and Request are cleared together in one two-item write
                                // rather than two separate steps.
                                Device.Item ItemStart = DeviceItem.Where(n => n.Name == "Start").FirstOrDefault();
                                Device.Item ItemRequest = DeviceItem.Where(n => n.Name == "Request").FirstOrDefault();

                                if (ItemStart != null && ItemRequest != null)
                                {
                                    Dictionary<int, object> ServerHandlesValues = new Dictionary<int, object>();
                                    ServerHandlesValues.Add(ItemStart.ServerHandle, 0);
                                    ServerHandlesValues.Add(ItemRequest.ServerHandle, 0);
                                    // The ID adds both handles, so with TransactionID 500, Start 1
                                    // and Request 2 it is 503, which matches none of the IDs the
                                    // write callback routes on. When Start is reported first,
                                    // NumItems 2 skips the Start branch and the callback only logs
                                    // the clear.
                                    AsyncWrite(ServerHandlesValues/*异步写入组集合*/, group.TransactionID + ItemStart.ClientHandle + RequestClientHandle/*启动时添加事务ID*/, "Start_Request"/*对应点位名称*/);
                                }
                            });
                            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((send, args) =>
                            {
                                bw.Dispose();//释放资源
                            });
                            bw.RunWorkerAsync();
                        }
                        finally
                        {
                            if (bw != null)
                                bw.Dispose();
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
                    }
                };
                Task task_Start = new Task(action);
                task_Start.Start();
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }

        }
        /// <summary>
        /// 同步Group中的异步写入
        /// </summary>
        /// <param name="ServerHandlesValues"></param>
        /// <param name="TransactionID"></param>
        /// <param name="ItemName"></param>
        public void AsyncWrite(Dictionary<int, object> ServerHandlesValues, int TransactionID, string ItemName, bool isRetry = false)
        {//异步写入
            try
            {
                // The wait key pairs the transaction ID with the client handle of the first entry,
                // for example "501,1" for Start ON, and the callback rebuilds the same text. If no
                // item has that server handle, First throws and the write is only logged.
                string write = TransactionID + "," + DeviceItem.First(n => n.ServerHandle == ServerHandlesValues.ElementAt(0).Key).ClientHandle;
                // Reset before the write is sent, so a fast callback's true is not overwritten
                // afterwards. A retry resets this same key.
                isWriteComplete[write] = false;
                if (opcGroup.IsSubscribed)//判断组是否支持异步
                {
                    Array ClientHandles;
                    Array Errors;
                    // Slot 0 is padding and the items occupy 1..Count, matching the one-based
                    // arrays of OPC Automation. A two-item write therefore builds arrays of length
                    // 3.
                    int[] int_ClientHandles = new int[ServerHandlesValues.Count + 1];
                    object[] int_ItemValues = new object[ServerHandlesValues.Count + 1];
                    int_ClientHandles[0] = 0;//0为保留个数项
                    int_ItemValues[0] = "";
                    for (int i = 0; i < ServerHandlesValues.Count; i++)
                    {
                        // The array is filled with server handles taken from the dictionary keys,
                        // paired index by index with the values.
                        int_ClientHandles[i + 1] = ServerHandlesValues.ElementAt(i).Key;
                        int_ItemValues[i + 1] = ServerHandlesValues.ElementAt(i).Value;
                    }
                    ClientHandles = int_ClientHandles;
                    Array ItemValues = int_ItemValues;
                    // The count passed is ServerHandlesValues.Count, not the padded length. The
                    // returned Errors is not examined, so success is judged only by the callback.
                    opcGroup.AsyncWrite(ServerHandlesValues.Count/*参与异步写入的个数*/, ref ClientHandles/*OPC服务端给出的组集合*/, ref ItemValues/*值*/, out Errors/*写入异常集合*/, TransactionID/*传入的事务ID*/, out int ClientCancel);
                }
                else
                {
                    // The wait below still runs when the group is not subscribed. Nothing sets the
                    // key then, so it lasts the full six seconds and one retry follows.
                    arrLog = new ArrayList();
                    arrLog.Add("当前group不支持异步写");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                }
                //优先触发异步写入异步通知事件
                Action action = () =>
                {
                    int watetime = 0;//写入等待时间
                    // Polls every 100 ms for at most 60 rounds, about 6 s in total.
                    while (watetime * 100 < (6000))
                    {
                        if (isWriteComplete[write])
                            break;
                        Thread.Sleep(100);
                        watetime++;
                    }
                };
                Task task = new Task(action);//监控异步写入到指定个数
                try
                {
                    task.Start();
                    // Blocks the BackgroundWorker thread that called AsyncWrite, not the thread
                    // that raised the OPC callback.
                    task.Wait();
                    task.Dispose();//释放资源
                }
                finally
                {
                    if (task != null)
                        task.Dispose();
                }

                // At most one retry is made. The retry passes isRetry true, so a second timeout
                // ends with no further write and no signal to any caller. Because Dispose sets the
                // key true, it also ends the wait early and suppresses the retry.
                if (!isWriteComplete[write] && !isRetry)//根据异步通知事件判断异步写入是否真的完成
                {//异步写入异常=>重新异步写入一次
                    BackgroundWorker bw = new BackgroundWorker();
                    try
                    {
                        bw.DoWork += new DoWorkEventHandler((send, args) =>
                        {
                            // Same handles, values and ID, so the retry resets and waits on the
                            // same key.
                            AsyncWrite(ServerHandlesValues, TransactionID, ItemName, true);
                        });
                        bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((send, args) =>
                        {
                            bw.Dispose();//释放资源
                        });
                        bw.RunWorkerAsync();
                    }
                    finally
                    {
                        if (bw != null)
                            bw.Dispose();
                    }
                }
                else
                {
                    //异步写入通讯成功=>等触发异步通知事件时，进行值校验=>直接交给通知事件进行操作
                    return;//异步成功则退出。不执行后续操作。所有操作交异步完成
                }
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 写消息完成返回事件
        /// </summary>
        /// <param name="TransactionID"></param>
        /// <param name="NumItems"></param>
        /// <param name="ClientHandles"></param>
        /// <param name="Errors"></param>
        private void opcGroup_AsyncWriteComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors)
        {
            try
            {
                // If any entry in Errors is nonzero, the key stays unset, so AsyncWrite times out
                // and retries. An empty Errors array is ignored in the same way.
                if (Errors.Length > 0)
                {
                    int[] _Errors = new int[Errors.Length];
                    Array.Copy(Errors, _Errors, Errors.Length);
                    int Count = _Errors.Where(b => b != 0).Count();
                    if (Count == 0)//0表示全部写入成功
                    {
                        if (ClientHandles.Length > 0)
                        {
                            int[] _ClientHandles = new int[ClientHandles.Length];
                            Array.Copy(ClientHandles, _ClientHandles, ClientHandles.Length);
                            // Only the first reported handle identifies the write, so a multi-item
                            // write is keyed and routed by a single item.
                            int ClientHandle = _ClientHandles[0];
                            // Matches the key AsyncWrite built when the server reports the first
                            // written item first.
                            isWriteComplete[TransactionID + "," + ClientHandle] = true;
                            //整个流程中出现了两条线交叉操作组（启动请求时按顺序执行，清理时随时可以启动一次）。所在判断异步写入完成时，通过TransactionID全局事务ID值决定，完成后流程比较复杂
                            if (ClientHandle == StartClientHandle && NumItems == 1)//启动完成后=>请求（清理时写两个条目，在下面返回）
                            {
                                // With TransactionID 500 and Start handle 1, ID 500 is Start OFF,
                                // the last step of the handshake, and ID 501 is Start ON.
                                if (TransactionID == group.TransactionID)//启动完成的“停止”动作，说明写入成功
                                {//停止完成=>发送“设备动作执行完成”标志，系统发送到云端
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Start OFF Compete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    // The normal end of the handshake, and the only place code "0"
                                    // is raised.
                                    DeviceActionComplete("0");//正常结束，动作执行完成，写入停止标志位
                                }
                                else if (TransactionID == group.TransactionID + StartClientHandle)//启动完成说明启动位FALSE=TRUE=>开始执行请求位操作
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Start ON Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    //写入请求位
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Request ON");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    // Start ON is confirmed, so Request is raised next with ID 500
                                    // plus the Request handle.
                                    ItemWrite("Request", 1);
                                }
                            }
                            else if (ClientHandle == RequestClientHandle)
                            {
                                // Request OFF, with the bare ID, only follows a true Receive read.
                                // From here the code polls Complete.
                                if (TransactionID == group.TransactionID)//请求完成的“停止”动作=>启动流程完成
                                {//请求停止完成=>读取Complete位
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Request OFF Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Get Complete OFF");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    ItemRead("Complete");//读取Complete位（经过测试监控不能获取所有组状态，会超时）
                                }
                                else if (TransactionID == group.TransactionID + RequestClientHandle)//请求完成=>读取成功状态
                                {
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Request ON Complete");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    arrLog = new ArrayList();
                                    arrLog.Add(group.Name + "=>Get Receive ON");
                                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                    ItemRead("Receive");//读取Receive位
                                }
                            }
                            else
                            {//当为Start_Request点位长时，此处返回
                                // Reached by the two-item clear write and by any handle other than
                                // Start or Request. No further step is started.
                                arrLog = new ArrayList();
                                arrLog.Add(group.Name + "=>Start Request OFF Dispose Complete");
                                Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }

        /// <summary>
        /// 读指定点
        /// </summary>
        /// <param name="ItemName"></param>
        private void ItemRead(string ItemName)
        {
            try
            {
                Action action = () =>
                {
                    try
                    {
                        BackgroundWorker bw = new BackgroundWorker();//用来循环检测
                        try
                        {
                            bw.DoWork += new DoWorkEventHandler((send, args) =>
                            {
                                // Reads one item with ID group.TransactionID plus its client
                                // handle. The read callback routes by handle, not by this ID.
                                Device.Item ItemStart = DeviceItem.Where(n => n.Name == ItemName).FirstOrDefault();
                                if (ItemStart != null)
                                {
                                    int[] ServerHandles = new int[] { ItemStart.ServerHandle };
                                    AsyncRead(ServerHandles, group.TransactionID + ItemStart.ClientHandle, ItemName);
                                }
                            });
                            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((send, args) =>
                            {
                                bw.Dispose();//释放资源
                            });
                            bw.RunWorkerAsync();
                        }
                        finally
                        {
                            if (bw != null)
                                bw.Dispose();
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
                    }
                };
                Task task_Start = new Task(action);
                task_Start.Start();
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 同步Group中的异步读取
        /// </summary>
        /// <param name="ServerHandles"></param>
        /// <param name="TransactionID"></param>
        /// <param name="ItemName"></param>
        public void AsyncRead(int[] ServerHandles, int TransactionID, string ItemName, bool isRetry = false)
        {//异步读取
            try
            {
                // Cleared for every read. Because the flag is shared, the callback of an
                // overlapping read can also set it.
                isReadComplete = false;
                if (opcGroup.IsSubscribed)//判断组是否支持异步
                {
                    Array ClientHandles;
                    {
                        // Same one-based layout as AsyncWrite: slot 0 is padding, so one server
                        // handle gives an array of length 2.
                        int[] int_ClientHandles = new int[ServerHandles.Count() + 1];
                        int_ClientHandles[0] = 0;//0为保留个数项
                        for (int i = 0; i < ServerHandles.Length; i++)
                        {
                            int_ClientHandles[i + 1] = ServerHandles[i];
                        }
                        ClientHandles = int_ClientHandles;
                    }
                    // Errors is not examined; only the qualities in the callback decide success.
                    opcGroup.AsyncRead(ServerHandles.Count()/*参与异步读取的个数*/, ref ClientHandles/*OPC服务端给出的组集合*/, out Array Errors/*读取异常集合*/, TransactionID/*传入的事务ID*/, out int ClientCancel);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("当前group不支持异步读取");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                }
                //优先触发异步读取异步通知事件
                Action action = () =>
                {
                    int watetime = 0;//读取等待时间
                    // The same 6 s budget as writes, 60 rounds of 100 ms.
                    while (watetime * 100 < (6000))
                    {
                        if (isReadComplete)
                            break;
                        Thread.Sleep(100);
                        watetime++;
                    }
                };
                Task task = new Task(action);//监控异步读取到指定个数
                try
                {
                    task.Start();
                    task.Wait();
                    task.Dispose();//释放资源
                }
                finally
                {
                    if (task != null)
                        task.Dispose();
                }

                // A callback with any non-good quality leaves the flag false, so the read is
                // retried once. A second timeout stops that chain with no signal to the caller.
                if (!isReadComplete && !isRetry)//根据异步通知事件判断异步读取是否真的完成
                {//异步读取异常=>重新异步读取一次
                    BackgroundWorker bw = new BackgroundWorker();
                    try
                    {
                        bw.DoWork += new DoWorkEventHandler((send, args) =>
                        {
                            AsyncRead(ServerHandles, TransactionID, ItemName, true);
                        });
                        bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((send, args) =>
                        {
                            bw.Dispose();//释放资源
                        });
                        bw.RunWorkerAsync();
                    }
                    finally
                    {
                        if (bw != null)
                            bw.Dispose();
                    }
                }
                else
                {
                    //异步读取通讯成功=>等触发异步通知事件时，进行值校验=>直接交给通知事件进行操作
                    return;//异步成功则退出。不执行后续操作。所有操作交异步完成
                }
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 读取消息完成返回事件
        /// </summary>
        /// <param name="TransactionID"></param>
        /// <param name="NumItems"></param>
        /// <param name="ClientHandles"></param>
        /// <param name="ItemValues"></param>
        /// <param name="Qualities"></param>
        /// <param name="TimeStamps"></param>
        /// <param name="Errors"></param>
        private void opcGroup_AsyncReadComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors)
        {
            try
            {
                if (Qualities.Length > 0)
                {
                    int[] _Qualities = new int[Qualities.Length];
                    Array.Copy(Qualities, _Qualities, Qualities.Length);
                    // Every quality must equal GOOD. A single bad item leaves the flag false, and
                    // the retry path in AsyncRead takes over.
                    int Count = _Qualities.Where(b => b != (int)ItemQuality.GOOD).Count();//192表示读取质量良好
                    if (Count == 0)
                    {
                        // Set before routing, so the waiting AsyncRead stops even if a later step
                        // here throws.
                        isReadComplete = true;

                        if (ClientHandles.Length > 0)
                        {
                            int[] _ClientHandles = new int[ClientHandles.Length];
                            Array.Copy(ClientHandles, _ClientHandles, ClientHandles.Length);
                            int ClientHandle = _ClientHandles[0];
                            if (ClientHandle == ReceiveClientHandle)
                            {
                                if (ItemValues.Length > 0)
                                {
                                    // The values are copied into bool[], so each must be a boxed
                                    // bool. Any other type makes Array.Copy throw, which is logged
                                    // and ends this step.
                                    bool[] _ItemValues = new bool[ItemValues.Length];
                                    Array.Copy(ItemValues, _ItemValues, ItemValues.Length);
                                    // Receive true moves on to Request OFF. Receive false
                                    // schedules another read after a 200 ms pause.
                                    if (_ItemValues[0])//Receive位置1=>读取到完成状态
                                    {//Receive写1=>请求写0

                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Get Receive ON Complete");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Request OFF");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);

                                        ItemWrite("Request", 0);
                                    }
                                    else
                                    {//Receive=0=>继续读取Receive状态
                                        // Each false read schedules exactly one more read, giving
                                        // a loop of read, pause 0.2 s, read until Receive is true
                                        // or Dispose clears isCountdownItemRead.
                                        CountdownItemRead("Receive");
                                    }
                                }
                            }
                            else if (ClientHandle == CompleteClientHandle)
                            {
                                if (ItemValues.Length > 0)
                                {
                                    bool[] _ItemValues = new bool[ItemValues.Length];
                                    Array.Copy(ItemValues, _ItemValues, ItemValues.Length);
                                    // The reverse of Receive: true keeps polling, and false moves
                                    // on to the final write.
                                    if (_ItemValues[0])//Complete位置1=>还没完成=>读取Complete状态
                                    {
                                        CountdownItemRead("Complete");
                                    }
                                    else
                                    {//Complete位置0=>动作执行完成=>写入启动停止


                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Get Complete OFF Complete");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        arrLog = new ArrayList();
                                        arrLog.Add(group.Name + "=>Start OFF");
                                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
                                        // Start OFF goes out with the bare group ID, and its
                                        // confirmation raises DeviceActionComplete("0").
                                        ItemWrite("Start", 0);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 倒计时读指定点
        /// </summary>
        /// <param name="ItemName"></param>
        private void CountdownItemRead(string ItemName)
        {
            try
            {//倒计时读取
                // The pause runs on a BackgroundWorker, so the read callback that calls this
                // method returns at once.
                BackgroundWorker bw = new BackgroundWorker();//用来循环检测
                try
                {
                    bw.DoWork += new DoWorkEventHandler((send, args) =>
                    {
                        // The flag is checked once, before the 200 ms pause. A Dispose during the
                        // pause does not stop the read already scheduled.
                        if (this.isCountdownItemRead)//由于是异步操作，无法注销异步线程=>通过标志位确认是否执行异步线程里面的方法
                        {
                            Thread.Sleep(200);//等待0.2秒
                            ItemRead(ItemName);
                        }
                    });
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((send, args) =>
                    {
                        bw.Dispose();//释放资源
                    });
                    bw.RunWorkerAsync();
                }
                finally
                {
                    if (bw != null)
                        bw.Dispose();
                }
            }
            catch (Exception x)
            {
                Log.Log.GetIns().WriteErrorLog(x, Log.Log.LogType.Error);
            }
        }

        private void opcGroup_DataChange(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps)
        {

        }

        public void Dispose()
        {
            // Marking every pending write complete lets each AsyncWrite wait exit and skip its
            // retry. Existing keys are overwritten, not removed.
            foreach (string write in isWriteComplete.Keys)
            {
                isWriteComplete[write] = true;
            }
            // Ends any read wait in progress the same way, with no retry.
            isReadComplete = true;
            // Stops the Receive and Complete polling loops at their next check.
            isCountdownItemRead = false;
            arrLog = new ArrayList();
            arrLog.Add(group.Name + "=>Start Request OFF Dispose");
            Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, group.Name);
            // Issued after the flags are set. It builds a fresh key, so its own wait and single
            // retry still run as usual.
            ItemWriteDispose();
        }
    }
}
