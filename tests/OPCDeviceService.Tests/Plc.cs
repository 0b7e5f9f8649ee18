using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace OPCDeviceService.Tests
{
    /// <summary>
    /// Plays the PLC by writing the OPC stand-in's tag files, in a server folder of its own.
    /// </summary>
    public class Plc : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        /// <summary>The server folder, named PLC as in the shipped settings, alone in a working folder.</summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "plc-" + Guid.NewGuid().ToString("N"), "PLC");

        public Plc()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Write(string itemId, object value)
        {
            // Writing a temporary file and moving it over the tag means a reader never sees a
            // half-written value.
            string temp = Path.Combine(Folder, itemId + ".tmp");
            File.WriteAllText(temp, value.ToString());
            File.Move(temp, Path.Combine(Folder, itemId), true);
        }

        public string Read(string itemId)
        {
            try
            {
                // Trim drops any trailing newline, so comparisons use the bare value.
                return File.ReadAllText(Path.Combine(Folder, itemId)).Trim();
            }
            catch (IOException)
            {
                // A missing or briefly locked file reads as null, so WaitFor keeps polling instead
                // of failing.
                return null;
            }
        }

        public void WaitFor(string itemId, object value)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The expected value is compared as text, so true matches "True".
            while (Read(itemId) != value.ToString())
            {
                Assert.True(watch.Elapsed < Timeout, itemId + " never became " + value + ": " + Read(itemId));
                Thread.Sleep(20);
            }
        }

        /// <summary>Answers one PC request: Receive and Complete on while Request is on, off once it drops.</summary>
        public void AnswerRequest(string group)
        {
            // Receive and Complete go on only after Request is seen. They go off only after
            // Request drops, which is the order the PC side waits for.
            WaitFor(group + ".Request", true);
            Write(group + ".Receive", true);
            Write(group + ".Complete", true);
            WaitFor(group + ".Request", false);
            Write(group + ".Receive", false);
            Write(group + ".Complete", false);
        }

        /// <summary>A settings group whose items have ClientHandles 1..n and ItemIDs group.item.</summary>
        public static Device.Group Group(string name, params string[] items)
        {
            return new Device.Group
            {
                Name = name,
                UpdateRate = 50,
                IsSubscribed = true,
                TransactionID = 100,
                listItems = items.Select((item, i) => new Device.Item { Name = item, ItemID = name + "." + item, ClientHandle = i + 1 }).ToList()
            };
        }

        public static Device.Group Handshake(string name)
        {
            // This item order gives Start 1, Request 2, Receive 3 and Complete 4. The handshake
            // classes need all four items.
            return Group(name, "Start", "Request", "Receive", "Complete");
        }

        public Server Connect()
        {
            // ServerName is the full path of this Plc's folder, so each test connects to its own
            // tags.
            Server server = new Server(new Device.Server { ServerName = Folder, ServerIP = "127.0.0.1" });
            Assert.True(server.ReConnectRemoteServer());
            return server;
        }

        /// <summary>Waits until the group has reported all its items once, so that first report cannot cross a handshake.</summary>
        public static void Refreshed(Group group)
        {
            using (ManualResetEventSlim reported = new ManualResetEventSlim())
            {
                Group.DataChangeEventHandler handler = (int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps) => reported.Set();
                group.DataChange += handler;
                group.AsyncRefresh(1);
                Assert.True(reported.Wait(Timeout), "no refresh");
                // The handler is removed before the event is disposed, so a later report cannot
                // call Set on a disposed event.
                group.DataChange -= handler;
            }
        }

        public static T Take<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out T value, Timeout), "no event");
            return value;
        }

        public void Dispose()
        {
            // Deletes the uniquely named parent folder recursively. This also removes files
            // written beside or inside PLC, such as the settings in MissingServerEndsWithOne.
            Directory.Delete(Path.GetDirectoryName(Folder), true);
        }
    }
}
