/*
 * Wraps one OPC Automation group built from a Device.Group configuration. InitLoad creates the
 * group on the server object's OPC server, adds each configured item and registers the wrapper. It
 * must run first, because every read, write and refresh uses opcGroup. The group's DataChange,
 * AsyncReadComplete and AsyncWriteComplete events are re-raised through same-named events here.
 * SyncRead and SyncWrite run the blocking calls on a background task and report through
 * SyncReadComplete and SyncWriteComplete. Async reads and their callbacks share one lock and async
 * writes share another; busy flags make a sync request that arrives while one is running return
 * without doing anything.
 */
using System;
using OPCDeviceService.Device;
using OPCDeviceService.Log;
using OPCAutomation;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OPCDeviceService
{
    public class Group : IDisposable
    {
        /// <summary>
        /// 此OPC服务器返回数据读取通知的异步读取完成事件处理程序的委托
        /// </summary>
        /// <param name="TransactionID">客户提供的此次调用的全局惟一ID标志符</param>
        /// <param name="NumItems">读取数据的条目数</param>
        /// <param name="ClientHandles">每次读取数据的条目的客户端句柄的数组</param>
        /// <param name="ItemValues">每条要读取的数据条目被按顺序放入的值的数组</param>
        /// <param name="Qualities">表明每条请求数据的质量的数组</param>
        /// <param name="TimeStamps">从设备上返回的带有每次条目数据的时间标志数组</param>
        /// <param name="Errors">表明每个条目返回标准的错误代码及其具体描述的数组</param>
        public delegate void AsyncReadCompleteEventHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors);
        /// <summary>
        /// Raised from opcGroup_AsyncReadComplete while lockReadSeries is held, so handlers run
        /// while AsyncRead is blocked from issuing another read; the TransactionID is the one given
        /// to AsyncRead.
        /// </summary>
        public event AsyncReadCompleteEventHandler AsyncReadComplete;

        /// <summary>
        /// 此OPC服务器返回数据变化通知的事件处理程序的委托
        /// </summary>
        /// <param name="TransactionID">客户提供的此次调用的全局惟一ID标志符</param>
        /// <param name="NumItems">读取数据的条目数</param>
        /// <param name="ClientHandles">每次读取数据的条目的客户端句柄的数组</param>
        /// <param name="ItemValues">每条要读取的数据条目被按顺序放入的值的数组</param>
        /// <param name="Qualities">表明每条请求数据的质量的数组</param>
        /// <param name="TimeStamps">从设备上返回的带有每次条目数据的时间标志数组</param>
        public delegate void DataChangeEventHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps);
        /// <summary>
        /// Raised from opcGroup_DataChange with no lock, both for subscription updates and for
        /// AsyncRefresh results; ClientHandles holds the ClientHandle values that InitLoad passed
        /// to AddItem.
        /// </summary>
        public event DataChangeEventHandler DataChange;

        /// <summary>
        /// 此OPC服务器返回数据写入通知的异步写入完成事件处理程序的委托
        /// </summary>
        /// <param name="TransactionID">客户提供的此次调用的全局惟一ID标志符</param>
        /// <param name="NumItems">写入数据的条目数</param>
        /// <param name="ClientHandles">每次写入数据的条目的客户端句柄的数组</param>
        /// <param name="Errors">表明每个条目返回标准的错误代码及其具体描述的数组</param>
        public delegate void AsyncWriteCompleteEventHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors);
        /// <summary>
        /// Raised while lockWriteSeries is held, carrying the TransactionID given to AsyncWrite.
        /// </summary>
        public event AsyncWriteCompleteEventHandler AsyncWriteComplete;

        /// <summary>
        /// 此OPC服务器返回数据读取通知的同步读取完成事件处理程序的委托
        /// </summary>
        /// <param name="TransactionID">客户提供的此次调用的全局惟一ID标志符</param>
        /// <param name="NumItems">读取数据的条目数</param>
        /// <param name="ServerHandles">每次读取数据的条目的服务器句柄的数组</param>
        /// <param name="ItemValues">每条要读取的数据条目被按顺序放入的值的数组</param>
        /// <param name="Qualities">表明每条请求数据的质量的数组</param>
        /// <param name="TimeStamps">从设备上返回的带有每次条目数据的时间戳数组</param>
        /// <param name="Errors">表明每个条目返回标准的错误代码及其具体描述的数组</param>
        public delegate void SyncReadCompleteEventHandler(int TransactionID,string TransactionName, int NumItems, ref Array ServerHandles, ref Array ItemValues, ref Array Qualities, ref object TimeStamps, ref Array Errors);
        /// <summary>
        /// Raised on SyncRead's background task. TransactionID and TransactionName are echoed from
        /// the caller. ServerHandles is the padded array that was sent, so index 0 holds the
        /// placeholder 0 rather than a real handle.
        /// </summary>
        public event SyncReadCompleteEventHandler SyncReadComplete;

        /// <summary>
        /// 此OPC服务器返回数据写入通知的同步写入完成事件处理程序的委托
        /// </summary>
        /// <param name="TransactionID">客户提供的此次调用的全局惟一ID标志符</param>
        /// <param name="NumItems">写入数据的条目数</param>
        /// <param name="ServerHandles">每次写入数据的条目的服务器句柄的数组</param>
        /// <param name="ItemValues">每条要写入的数据条目被按顺序放入的值的数组</param>
        /// <param name="Errors">表明每个条目返回标准的错误代码及其具体描述的数组</param>
        public delegate void SyncWriteCompleteEventHandler(int TransactionID, string TransactionName, int NumItems, ref Array ServerHandles, ref Array ItemValues, ref Array Errors);
        /// <summary>
        /// Raised on SyncWrite's background task with the padded handle and value arrays that were
        /// sent, so real entries start at index 1.
        /// </summary>
        public event SyncWriteCompleteEventHandler SyncWriteComplete;

        [ThreadStatic] private static ArrayList arrLog;//每个线程一份，并发写日志时互不覆盖
        /// <summary>
        /// Configuration this wrapper was built from; InitLoad reads its Name, UpdateRate,
        /// IsSubscribed and listItems.
        /// </summary>
        Device.Group group = null;
        /// <summary>
        /// Owner whose MyServer supplies the OPC group collection and whose ListOPCGroups receives
        /// this wrapper at the end of a successful InitLoad.
        /// </summary>
        Server server = null;
        /// <summary>
        /// Parallel to OPCItem: DeviceItem[i] and OPCItem[i] describe the same item. Both stay null
        /// until InitLoad runs.
        /// </summary>
        public OPCDeviceService.Device.Item[] DeviceItem = null;
        public OPCAutomation.OPCGroup opcGroup = null;
        public OPCAutomation.OPCItem[] OPCItem = null;
        OPCItems OPCItems = null;
        /// <summary>
        /// Shared by AsyncRead and the async read completion handler, so issuing a read and
        /// forwarding a completion never overlap; lockWriteSeries does the same for writes.
        /// </summary>
        object lockReadSeries=new object();
        object lockWriteSeries = new object();
        /// <summary>
        /// True while no sync read is running. SyncRead clears it before starting its task, and the
        /// task's finally sets it back, so a failed read does not leave it stuck.
        /// </summary>
        bool isSyncReadComplete = true;
        bool isSyncWriteComplete = true;
        /// <summary>
        /// Only stores the references; nothing is created on the OPC server until InitLoad.
        /// </summary>
        public Group(Server server, Device.Group group)
        {
            try
            {
                this.server = server;
                this.group = group;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 在OPC服务器上创建组并添加条目
        /// </summary>
        public void InitLoad()
        {
            try
            {
                // If this or any later step throws, the wrapper is not added to ListOPCGroups.
                opcGroup = server.MyServer.OPCGroups.Add(group.Name);
                opcGroup.UpdateRate = group.UpdateRate;
                opcGroup.IsSubscribed = group.IsSubscribed;
                // Handlers are attached before any item is added, so notifications for the items
                // added below are already forwarded.
                opcGroup.DataChange += new DIOPCGroupEvent_DataChangeEventHandler(opcGroup_DataChange);
                opcGroup.AsyncReadComplete += new DIOPCGroupEvent_AsyncReadCompleteEventHandler(opcGroup_AsyncReadComplete);
                opcGroup.AsyncWriteComplete += new DIOPCGroupEvent_AsyncWriteCompleteEventHandler(opcGroup_AsyncWriteComplete);
                // Copies the list into an array, so items added to group.listItems afterwards
                // never reach the OPC group; a null list throws here.
                DeviceItem = group.listItems.ToArray();
                OPCItems = opcGroup.OPCItems;
                OPCItem = new OPCAutomation.OPCItem[DeviceItem.Length];
                for (int i = 0; i < DeviceItem.Length; i++)
                {
                    // The returned ServerHandle is copied into the device item because AsyncRead,
                    // AsyncWrite, SyncRead and SyncWrite all take server handles, not client
                    // handles.
                    OPCItem[i] = OPCItems.AddItem(DeviceItem[i].ItemID, DeviceItem[i].ClientHandle);
                    DeviceItem[i].ServerHandle = OPCItem[i].ServerHandle;
                }
                // Reached only after every item was added, so the server's list never holds a
                // half-loaded wrapper.
                server.ListOPCGroups.Add(this);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private void opcGroup_AsyncReadComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors)
        {
            try
            {
                // Same lock as AsyncRead, so a slow handler delays the next async read.
                lock (lockReadSeries)
                {
                    if (AsyncReadComplete != null)
                    {
                        AsyncReadComplete(TransactionID, NumItems, ref ClientHandles, ref ItemValues, ref Qualities, ref TimeStamps, ref Errors);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void AsyncRead(int[] ServerHandles, int TransactionID)
		{
            try
            {

                lock (lockReadSeries)
                {
                    // On an unsubscribed group the request is dropped and only logged; the caller
                    // gets no exception and no completion event.
                    if (opcGroup.IsSubscribed == true)//订阅，支持异步更新
                    {
                        // OPC Automation reads handle arrays from index 1, so slot 0 holds a
                        // placeholder and the count passed is the real handle count. Example:
                        // ServerHandles {1001, 1002} becomes {0, 1001, 1002} with count 2.
                        int[] tempitems = new int[ServerHandles.Count() + 1];
                        tempitems[0] = 0;
                        for (int j = 0; j < ServerHandles.Length; j++)
                        {
                            tempitems[j + 1] = ServerHandles[j];
                        }
                        Array items = tempitems;

                        int CancelID;
                        // The values arrive later through opcGroup_AsyncReadComplete with this
                        // TransactionID, not as a return value.
                        opcGroup.AsyncRead(ServerHandles.Count(), ref items, out Array Errors, TransactionID, out CancelID);
                    }
                    else
                    {
                        // Each message gets a fresh list before being handed to the logger.
                        arrLog = new ArrayList();
                        arrLog.Add("当前group不支持异步读取");
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
		}
        private void opcGroup_AsyncWriteComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors)
        {
            try
            {
                // Same lock as AsyncWrite, so forwarding a write completion and issuing a new
                // write never overlap.
                lock (lockWriteSeries)
                {
                    if (AsyncWriteComplete != null)
                    {
                        AsyncWriteComplete(TransactionID, NumItems, ref ClientHandles, ref Errors);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void AsyncWrite(Dictionary<int, object> ServerHandlesValues, int TransactionID)
        {
            try
            {
                lock (lockWriteSeries)
                {
                    if (opcGroup.IsSubscribed == true)//订阅，支持异步更新
                    {
                        // Key and value come from the same ElementAt(j), so handle tempitems[k] is
                        // always written with tempitemValues[k] whatever order the dictionary
                        // enumerates in; slot 0 is a placeholder pair. Example: {1001: 5, 1002:
                        // true} becomes handles {0, 1001, 1002} and values {"", 5, true}.
                        int[] tempitems = new int[ServerHandlesValues.Count + 1];
                        object[] tempitemValues = new object[ServerHandlesValues.Count + 1];
                        tempitems[0] = 0;
                        tempitemValues[0] = "";
                        for (int j = 0; j < ServerHandlesValues.Count; j++)
                        {
                            tempitems[j + 1] = ServerHandlesValues.ElementAt(j).Key;
                            tempitemValues[j + 1] = ServerHandlesValues.ElementAt(j).Value;
                        }
                        Array items = tempitems;
                        Array itemValues = tempitemValues;

                        int CancelID;
                        // Completion arrives through opcGroup_AsyncWriteComplete with this
                        // TransactionID.
                        opcGroup.AsyncWrite(ServerHandlesValues.Count, ref items, ref itemValues, out Array Errors, TransactionID, out CancelID);
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("当前group不支持异步写");
                        Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void opcGroup_DataChange(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps)
        {
            try
            {
                // Unlike the async completions, this takes no lock, so DataChange handlers can run
                // at the same time as an AsyncRead or AsyncWrite call.
                if (DataChange != null)
                {
                    DataChange(TransactionID, NumItems, ref ClientHandles, ref ItemValues, ref Qualities, ref TimeStamps);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
		public void AsyncRefresh(int TransactionID)
		{
            try
            {
                // As with AsyncRead, an unsubscribed group only logs the request.
                if (opcGroup.IsSubscribed == true)//订阅，支持异步刷新
                {
                    int CancelID;
                    // Asks the server to read the group's active items from the device rather than
                    // its cache; the values come back through the DataChange event with this
                    // TransactionID, not through AsyncReadComplete.
                    opcGroup.AsyncRefresh((short)OPCDATASOURCE.OPCDevice, TransactionID, out CancelID);
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("当前group不支持异步刷新");
                    Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "group");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
		}
        public void SyncRead(int[] ServerHandles,int TransactionID,string TransactionName)
        {
            try
            {
                // A read requested while another is still running is dropped, not queued, and
                // raises no SyncReadComplete.
                if (isSyncReadComplete == false)
                {
                    return;
                }
                isSyncReadComplete = false;
                // The blocking call runs on a background task, so SyncRead returns before anything
                // is read, and results are delivered only through SyncReadComplete.
                Task t  = new Task(() =>
                {
                    try
                    {
                        int[] tempitems = new int[ServerHandles.Count() + 1];
                        tempitems[0] = 0;
                        for (int j = 0; j < ServerHandles.Length; j++)
                        {
                            tempitems[j + 1] = ServerHandles[j];
                        }
                        Array items = tempitems;
                        // Reads from the device rather than the server cache, using the same
                        // 1-based padding as AsyncRead.
                        opcGroup.SyncRead((short)OPCDATASOURCE.OPCDevice, ServerHandles.Count(), ref items, out Array values, out Array errors, out object qualities1, out object timeStamps);
                        if (SyncReadComplete != null)
                        {
                            // Qualities come back as an object and are cast to Array for the
                            // event; timeStamps stays an object.
                            Array qualities = (Array)qualities1;
                            SyncReadComplete(TransactionID, TransactionName, ServerHandles.Count(), ref items, ref values, ref qualities, ref timeStamps, ref errors);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions inside the task are logged and not rethrown, so the caller
                        // gets no event for a failed read.
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                    finally
                    {
                        // Reset in finally so that a failing read still lets the next SyncRead
                        // start.
                        isSyncReadComplete = true;
                    }
                });
                t.Start();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public void SyncWrite(Dictionary<int, object> ServerHandlesValues, int TransactionID, string TransactionName)
        {
            try
            {
                // Same guard as SyncRead but with its own flag, so one sync read and one sync
                // write can be in progress together.
                if (isSyncWriteComplete == false)
                {
                    return;
                }
                isSyncWriteComplete = false;
                Task t = new Task(() =>
                {
                    try
                    {
                        // Builds the same padded, index-paired handle and value arrays as
                        // AsyncWrite.
                        int[] tempitems = new int[ServerHandlesValues.Count + 1];
                        object[] tempitemValues = new object[ServerHandlesValues.Count + 1];
                        tempitems[0] = 0;
                        tempitemValues[0] = "";
                        for (int j = 0; j < ServerHandlesValues.Count; j++)
                        {
                            tempitems[j + 1] = ServerHandlesValues.ElementAt(j).Key;
                            tempitemValues[j + 1] = ServerHandlesValues.ElementAt(j).Value;
                        }
                        Array items = tempitems;
                        Array itemValues = tempitemValues;

                        opcGroup.SyncWrite(ServerHandlesValues.Count, ref items, ref itemValues, out Array errors);
                        if (SyncWriteComplete != null)
                        {
                            SyncWriteComplete(TransactionID, TransactionName, ServerHandlesValues.Count, ref items, ref itemValues, ref errors);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only logged, so the caller is not told when a write fails.
                        Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
                    }
                    finally
                    {
                        isSyncWriteComplete = true;
                    }
                });
                t.Start();



            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only resets the busy flags so a later SyncRead or SyncWrite can start; the OPC group,
        /// its items and the event handlers are left as they are.
        /// </summary>
        public void Dispose()
        {
            isSyncReadComplete = true;
            isSyncWriteComplete = true;
        }
    }
}
