/*
 * Checks that a Group's asynchronous and synchronous reads and writes, and its refresh, reach the
 * PLC's tag files. Each must raise the matching event with its transaction ID, handles, values and
 * qualities. A second test checks that deleting the server folder raises the shutdown event and
 * changes the state from 1 to 6.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace OPCDeviceService.Tests
{
    public class OPCTests
    {
        /// <summary>
        /// Comma-joins the elements, so handles 1 and 2 give "1,2".
        /// </summary>
        private static string Join(Array values)
        {
            return string.Join(",", values.Cast<object>());
        }

        [Fact]
        public void GroupReadsWritesAndRefreshReachTheTagsAndRaiseTheirEvents()
        {
            using (Plc plc = new Plc())
            {
                Server server = plc.Connect();
                Device.Group settings = Plc.Group("Belt", "Start", "Speed");
                // Speed is written before the group exists, so it already has a value when the
                // group loads.
                plc.Write("Belt.Speed", 5);
                Group group = new Group(server, settings);
                BlockingCollection<string> events = new BlockingCollection<string>();
                group.AsyncWriteComplete += (int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors) => events.Add("write " + TransactionID + " " + Join(ClientHandles) + " " + Join(Errors));
                group.AsyncReadComplete += (int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps, ref Array Errors) => events.Add("read " + TransactionID + " " + Join(ClientHandles) + " " + Join(ItemValues) + " " + Join(Qualities));
                group.SyncWriteComplete += (int TransactionID, string TransactionName, int NumItems, ref Array ServerHandles, ref Array ItemValues, ref Array Errors) => events.Add("sync write " + TransactionName + " " + Join(Errors));
                group.SyncReadComplete += (int TransactionID, string TransactionName, int NumItems, ref Array ServerHandles, ref Array ItemValues, ref Array Qualities, ref object TimeStamps, ref Array Errors) => events.Add("sync read " + TransactionName + " " + Join(ItemValues) + " " + Join(Qualities));
                group.DataChange += (int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps) =>
                {
                    // Only the refresh's own transaction ID is kept, so ordinary change reports
                    // don't enter the queue.
                    if (TransactionID == 9)
                    {
                        events.Add("refresh " + Join(ClientHandles) + " " + Join(ItemValues));
                    }
                };
                group.InitLoad();
                Assert.Same(group, server.ListOPCGroups.Single());
                // Server handles are taken after InitLoad; the calls address items by them, while
                // the events report the client handles 1 and 2 set by Plc.Group.
                int start = settings.listItems[0].ServerHandle;
                int speed = settings.listItems[1].ServerHandle;

                group.AsyncWrite(new Dictionary<int, object> { { start, 1 }, { speed, 7 } }, 5);
                // Transaction 5, client handles 1,2 and errors 0,0; the int 1 written to Start is
                // read back as True, and Speed as 7.
                Assert.Equal("write 5 1,2 0,0", Plc.Take(events));
                Assert.Equal("True", plc.Read("Belt.Start"));
                Assert.Equal("7", plc.Read("Belt.Speed"));

                plc.Write("Belt.Speed", 8);
                group.AsyncRead(new[] { speed }, 6);
                // After the PLC changes Speed to 8, the read reports handle 2, value 8 and quality
                // 192.
                Assert.Equal("read 6 2 8 192", Plc.Take(events));

                group.SyncWrite(new Dictionary<int, object> { { start, 0 } }, 7, "Start");
                // The sync events carry the TransactionName instead of client handles.
                Assert.Equal("sync write Start 0", Plc.Take(events));
                Assert.Equal("False", plc.Read("Belt.Start"));

                group.SyncRead(new[] { start, speed }, 8, "Both");
                // Start shows the False written by SyncWrite, and Speed is still 8.
                Assert.Equal("sync read Both False,8 192,192", Plc.Take(events));

                group.AsyncRefresh(9);
                Assert.Equal("refresh 1,2 False,8", Plc.Take(events));
            }
        }

        [Fact]
        public void ServerFolderGoneRaisesShutDown()
        {
            // Not in a using block, because disposing it deletes the server folder, and that is
            // what this test triggers.
            Plc plc = new Plc();
            Server server = plc.Connect();
            BlockingCollection<string> reasons = new BlockingCollection<string>();
            server.OPCServerShutDown += reasons.Add;
            Assert.Equal(1, server.getServerState());
            plc.Dispose();
            // The reason names the deleted folder, and the state has dropped from 1 to 6.
            Assert.Contains(plc.Folder, Plc.Take(reasons));
            Assert.Equal(6, server.getServerState());
        }
    }
}
