// Stand-in for the OPC DA Automation wrapper (OPCDAAuto.dll), the OPC server and the PLC behind it,
// which are a Windows COM server and a device that cannot be had here. Only the members the project
// calls. Each tag is a file named by its ItemID in the server's folder; its text is its value
// (True/False a bool, a whole number an int, anything else a string). Writing those files plays the PLC.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace OPCAutomation
{
    public delegate void DIOPCServerEvent_ServerShutDownEventHandler(string Reason);

    public enum OPCDATASOURCE
    {
        OPCCache = 1,
        OPCDevice = 2
    }

    public class OPCServer
    {
        public event DIOPCServerEvent_ServerShutDownEventHandler ServerShutDown;

        internal readonly object FileLock = new object();
        internal string Folder;

        public OPCServer()
        {
            OPCGroups = new OPCGroups(this);
        }

        /// <summary>1 running, 6 disconnected</summary>
        public int ServerState { get; private set; } = 6;

        public OPCGroups OPCGroups { get; }

        /// <summary>Serves the folder named ProgID; throws when there is none, as for a server that is not installed.</summary>
        public void Connect(string ProgID, object Node)
        {
            if (!Directory.Exists(ProgID))
            {
                throw new DirectoryNotFoundException("No OPC server " + ProgID + " on " + Node);
            }
            Folder = Path.GetFullPath(ProgID);
            ServerState = 1;
            new Thread(() =>
            {
                while (Directory.Exists(Folder))
                {
                    Thread.Sleep(100);
                }
                ServerState = 6;
                ServerShutDown?.Invoke("The folder " + Folder + " is gone");
            }) { IsBackground = true }.Start();
        }

        public object GetOPCServers(object Node)
        {
            return Directory.GetDirectories(".").Select(Path.GetFileName).ToArray();
        }
    }

    public class OPCGroups
    {
        private readonly OPCServer server;

        internal OPCGroups(OPCServer server)
        {
            this.server = server;
        }

        public OPCGroup Add(object Name)
        {
            return new OPCGroup(server);
        }
    }
}
