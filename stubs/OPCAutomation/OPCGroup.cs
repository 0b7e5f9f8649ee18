// Stand-in for the OPC DA Automation wrapper's group: see OPCServer.cs.
// Handle and value arrays passed in hold a placeholder at 0 and the items at 1..NumItems;
// in events the handles are client handles and each array holds exactly the items reported.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OPCAutomation
{
    /// <summary>
    /// Imitates an OPC group over the tag files: a background thread raises DataChange with changed
    /// values every UpdateRate milliseconds while IsSubscribed is set and the server state is 1,
    /// and the async calls answer from pool tasks.
    /// </summary>
    public delegate void DIOPCGroupEvent_DataChangeEventHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps);
    public delegate void DIOPCGroupEvent_AsyncReadCompleteEventHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors);
    public delegate void DIOPCGroupEvent_AsyncWriteCompleteEventHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors);

    public class OPCGroup
    {
        public event DIOPCGroupEvent_DataChangeEventHandler DataChange;
        public event DIOPCGroupEvent_AsyncReadCompleteEventHandler AsyncReadComplete;
        public event DIOPCGroupEvent_AsyncWriteCompleteEventHandler AsyncWriteComplete;

        private const int Good = 192;
        private const int InvalidHandle = unchecked((int)0xC0040001);
        private readonly Dictionary<OPCItem, object> reported = new Dictionary<OPCItem, object>();

        internal OPCGroup(OPCServer server)
        {
            OPCItems = new OPCItems(server);
            new Thread(() =>
            {
                while (server.ServerState == 1)
                {
                    try
                    {
                        if (IsSubscribed)
                        {
                            Report(0, false);
                        }
                    }
                    catch (Exception)
                    {
                        // an event handler's error stays with it, as with the COM server
                    }
                    Thread.Sleep(UpdateRate);
                }
            }) { IsBackground = true }.Start();
        }

        public int UpdateRate { get; set; } = 1000;
        public bool IsSubscribed { get; set; }
        public OPCItems OPCItems { get; }

        public void AsyncRead(int NumItems, ref Array ServerHandles, out Array Errors, int TransactionID, out int CancelID)
        {
            OPCItem[] items = Find(NumItems, ServerHandles, out Errors).Where(n => n != null).ToArray();
            CancelID = TransactionID;
            Task.Run(() =>
            {
                Read(items, out object[] values, out int[] qualities, out DateTime[] stamps);
                Array ClientHandles = items.Select(n => n.ClientHandle).ToArray();
                Array ItemValues = values;
                Array Qualities = qualities;
                Array TimeStamps = stamps;
                Array ItemErrors = new int[items.Length];
                AsyncReadComplete?.Invoke(TransactionID, items.Length, ref ClientHandles, ref ItemValues, ref Qualities, ref TimeStamps, ref ItemErrors);
            });
        }

        public void AsyncWrite(int NumItems, ref Array ServerHandles, ref Array Values, out Array Errors, int TransactionID, out int CancelID)
        {
            OPCItem[] items = Find(NumItems, ServerHandles, out Errors);
            Array ItemValues = Values;
            object[] values = Enumerable.Range(1, NumItems).Select(i => ItemValues.GetValue(i)).ToArray();
            CancelID = TransactionID;
            Task.Run(() =>
            {
                for (int i = 0; i < NumItems; i++)
                {
                    items[i]?.Write(values[i]);
                }
                Array ClientHandles = items.Where(n => n != null).Select(n => n.ClientHandle).ToArray();
                Array ItemErrors = new int[ClientHandles.Length];
                AsyncWriteComplete?.Invoke(TransactionID, ClientHandles.Length, ref ClientHandles, ref ItemErrors);
            });
        }

        /// <summary>Answers through DataChange with all the items.</summary>
        public void AsyncRefresh(short Source, int TransactionID, out int CancelID)
        {
            CancelID = TransactionID;
            Task.Run(() => Report(TransactionID, true));
        }

        /// <summary>
        /// Source is ignored here and every read goes to the tag files, whereas the real wrapper
        /// reads from its cache or from the device as Source asks.
        /// </summary>
        public void SyncRead(short Source, int NumItems, ref Array ServerHandles, out Array Values, out Array Errors, out object Qualities, out object TimeStamps)
        {
            Read(Find(NumItems, ServerHandles, out Errors), out object[] values, out int[] qualities, out DateTime[] stamps);
            Values = values;
            Qualities = qualities;
            TimeStamps = stamps;
        }

        public void SyncWrite(int NumItems, ref Array ServerHandles, ref Array Values, out Array Errors)
        {
            OPCItem[] items = Find(NumItems, ServerHandles, out Errors);
            for (int i = 0; i < NumItems; i++)
            {
                items[i]?.Write(Values.GetValue(i + 1));
            }
        }

        /// <summary>The items of server handles 1..NumItems (null for an unknown one), with an error per item.</summary>
        private OPCItem[] Find(int NumItems, Array ServerHandles, out Array Errors)
        {
            OPCItem[] items = Enumerable.Range(1, NumItems).Select(i => OPCItems.Find(ServerHandles.GetValue(i))).ToArray();
            // Errors here start at index 0, unlike the real wrapper's returned arrays, which start
            // at 1.
            Errors = items.Select(n => n == null ? InvalidHandle : 0).ToArray();
            return items;
        }

        /// <summary>Reads the tags: quality 192 for a tag read, 0 (and no value) when it cannot be read.</summary>
        private static void Read(OPCItem[] items, out object[] values, out int[] qualities, out DateTime[] stamps)
        {
            values = new object[items.Length];
            qualities = new int[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                try
                {
                    values[i] = items[i].Read();
                    qualities[i] = Good;
                }
                catch (Exception)
                {
                    // unknown item or unreadable file: bad quality
                }
            }
            stamps = items.Select(n => DateTime.Now).ToArray();
        }

        /// <summary>Raises DataChange with the items whose value changed since the last report, or all of them.</summary>
        private void Report(int TransactionID, bool all)
        {
            lock (reported)
            {
                OPCItem[] items = OPCItems.ToArray();
                Read(items, out object[] values, out int[] qualities, out DateTime[] stamps);
                int[] changed = Enumerable.Range(0, items.Length).Where(i => all || !reported.TryGetValue(items[i], out object last) || !Equals(last, values[i])).ToArray();
                if (changed.Length == 0)
                {
                    return;
                }
                foreach (int i in changed)
                {
                    reported[items[i]] = values[i];
                }
                // The event arrays here start at index 0, while the real wrapper's event arrays
                // start at 1.
                Array ClientHandles = changed.Select(i => items[i].ClientHandle).ToArray();
                Array ItemValues = changed.Select(i => values[i]).ToArray();
                Array Qualities = changed.Select(i => qualities[i]).ToArray();
                Array TimeStamps = changed.Select(i => stamps[i]).ToArray();
                DataChange?.Invoke(TransactionID, changed.Length, ref ClientHandles, ref ItemValues, ref Qualities, ref TimeStamps);
            }
        }
    }
}
