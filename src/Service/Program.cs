/*
 * Loads the server settings from the XML file named by the first argument, or from Settings.xml in
 * the application's base folder, connects to the OPC server and returns 1 if that fails. Each
 * configured group gets a handshake object chosen by its Handshake text. That object's completions
 * are printed to the console, and for most kinds an action is stored under the group's name. Lines
 * read from standard input then run the matching action. At end of input every handshake is
 * disposed, and the program waits for each PCRequestHandshakeA group's final two-item write before
 * returning 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OPCDeviceService.Handshake;
using OPCDeviceService.Xml;

namespace OPCDeviceService.Service
{
    /// <summary>
    /// 服务启动：连接OPC服务器，为每个组创建握手，按输入的组名执行动作
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            Device.Server settings = ServerConfig.Load(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory + "Settings.xml");
            Server server = new Server(settings);
            server.OPCServerShutDown += new Server.OPCServerShutDownArgs(Reason => Console.WriteLine("OPCServerShutDown " + Reason));
            if (!server.ReConnectRemoteServer())
            {
                Console.WriteLine("Could not connect to the OPC server " + settings.ServerName + " on " + settings.ServerIP);
                return 1;
            }
            Console.WriteLine("ServerState " + server.getServerState());

            Dictionary<string, Action> actions = new Dictionary<string, Action>();
            List<IDisposable> handshakes = new List<IDisposable>();
            List<ManualResetEventSlim> cleared = new List<ManualResetEventSlim>();
            foreach (Device.Group group in settings.listGroups)
            {
                string name = group.Name;
                // name is declared inside the loop, so each closure prints its own group's name,
                // e.g. "Door DeviceActionComplete 0".
                Action<object> deviceActionComplete = value => Console.WriteLine(name + " DeviceActionComplete " + value);
                // A Handshake text that matches no case creates nothing for that group, so its
                // name can't be typed.
                switch (group.Handshake)
                {
                    case "PCRequestHandshake":
                        PCRequestHandshake pc = new PCRequestHandshake(server, group);
                        // Subscribing Invoke as a method group lets the one Action<object> be
                        // attached to whatever delegate type the event declares.
                        pc.DeviceActionComplete += deviceActionComplete.Invoke;
                        // The indexer replaces an earlier entry, so with two groups of the same
                        // name the later one's action wins.
                        actions[name] = pc.DeviceAction;
                        handshakes.Add(pc);
                        break;
                    case "PCRequestHandshakeS":
                        PCRequestHandshakeS pcS = new PCRequestHandshakeS(server, group);
                        pcS.DeviceActionComplete += deviceActionComplete.Invoke;
                        actions[name] = pcS.DeviceAction;
                        handshakes.Add(pcS);
                        break;
                    case "PCRequestHandshakeA":
                        PCRequestHandshakeA pcA = new PCRequestHandshakeA(server, group);
                        pcA.DeviceActionComplete += deviceActionComplete.Invoke;
                        actions[name] = pcA.DeviceAction;
                        handshakes.Add(pcA);
                        //Dispose写Start、Request为False（两个条目），退出前等待写入完成
                        ManualResetEventSlim written = new ManualResetEventSlim();
                        // Relies on this handshake's own OPC group being last in the server's list
                        // at this point; the handler has to be attached now, before Dispose
                        // writes.
                        server.ListOPCGroups.Last().AsyncWriteComplete += (int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors) =>
                        {
                            // Any other write completion on this group, such as a single-item one,
                            // leaves the event unset.
                            if (NumItems == 2)
                            {
                                written.Set();
                            }
                        };
                        cleared.Add(written);
                        break;
                    case "PLCRepuestHandshake":
                        PLCRepuestHandshake plcRequest = new PLCRepuestHandshake(name);
                        // First throws if the group has no item named Start or Request, which
                        // stops the start-up.
                        plcRequest.StartName = group.listItems.First(n => n.Name == "Start").ItemID;
                        plcRequest.RequestName = group.listItems.First(n => n.Name == "Request").ItemID;
                        plcRequest.DeviceActionComplete += deviceActionComplete.Invoke;
                        plcRequest.RequestActionComplete += value => Console.WriteLine(name + " RequestActionComplete " + value);
                        Watch(server, group, (item, value) =>
                        {
                            if (item.Name == "Start")
                            {
                                plcRequest.Start = value;
                            }
                            else if (item.Name == "Request")
                            {
                                plcRequest.Request = value;
                            }
                        });
                        // Typing this group's name asks for the PLC's request to go off, rather
                        // than starting a device action.
                        actions[name] = plcRequest.GetRequestOFF;
                        handshakes.Add(plcRequest);
                        break;
                    case "MonitorDevice":
                        MonitorDevice monitor = new MonitorDevice(name);
                        monitor.MonitorName = group.listItems[0].ItemID;
                        monitor.DeviceActionComplete += deviceActionComplete.Invoke;
                        // Every good change in the group goes to DeviceValue, not only the first
                        // item's. No action is stored, so typing this name prints "No such group".
                        Watch(server, group, (item, value) => monitor.DeviceValue = value);
                        handshakes.Add(monitor);
                        break;
                }
            }

            string line;
            // ReadLine returns null once standard input is closed, which is the only way out of
            // the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // Names are trimmed and then matched case-sensitively, so " Door " runs Door but
                // "door" does not.
                if (actions.TryGetValue(line.Trim(), out Action action))
                {
                    action();
                }
                else
                {
                    Console.WriteLine("No such group: " + line);
                }
            }
            foreach (IDisposable handshake in handshakes)
            {
                handshake.Dispose();
            }
            foreach (ManualResetEventSlim written in cleared)
            {
                // A wait that times out is ignored, so an unfinished write delays the exit by at
                // most 30 seconds per group; events already set return at once.
                written.Wait(TimeSpan.FromSeconds(30));
            }
            return 0;
        }

        /// <summary>
        /// 为组创建OPC组：数据变化时传出每个质量良好的条目及其布尔值
        /// </summary>
        private static void Watch(Server server, Device.Group group, Action<Device.Item, bool> itemChange)
        {
            // The handler is attached before InitLoad, so reports raised once the group loads
            // reach it.
            Group opc = new Group(server, group);
            opc.DataChange += (int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps) =>
            {
                for (int i = 0; i < NumItems; i++)
                {
                    int clientHandle = Convert.ToInt32(ClientHandles.GetValue(i));
                    // Items whose quality is not GOOD are skipped, so a bad read never reaches the
                    // handshake.
                    if (Convert.ToInt32(Qualities.GetValue(i)) == (int)Device.ItemQuality.GOOD)
                    {
                        // true.Equals is true only for a boxed bool true; an int 1 or the string
                        // "True" count as false. First throws if a handle belongs to no configured
                        // item.
                        itemChange(group.listItems.First(n => n.ClientHandle == clientHandle), true.Equals(ItemValues.GetValue(i)));
                    }
                }
            };
            opc.InitLoad();
        }
    }
}
