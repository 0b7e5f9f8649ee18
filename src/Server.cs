/*
 * Wraps an OPC Automation OPCServer COM object for one Device.Server. The constructor creates the
 * object and subscribes to its shutdown event, ReConnectRemoteServer connects it using the
 * ServerName and ServerIP of the Device.Server passed in, and getServerState reads its state. A
 * shutdown from the OPC server is logged to the OPCServer handshake file and then forwarded
 * through OPCServerShutDown.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using OPCAutomation;
using OPCDeviceService.Log;
using OPCDeviceService.Device;
using System.Collections.Generic;

namespace OPCDeviceService
{
    /// <summary>
    /// OPC Server
    /// </summary>
    public class Server
    {
        public delegate void  OPCServerShutDownArgs(string Reason);
        public event OPCServerShutDownArgs OPCServerShutDown;


        /// <summary>
        /// An instance field; ServerShutDown replaces it with a new list on each call.
        /// </summary>
        private ArrayList arrLog ;
        /// <summary>
        /// OPC Server
        /// </summary>
        public OPCDeviceService.Device.Server server;

        public OPCServer MyServer;

        public OPCGroups OPCGroups;

        public List<Group> ListOPCGroups;

        public OPCGroups OPCGroups_system;

        #region 构造函数
        /// <summary>
        /// 创建OPC服务器并初始化。
        /// </summary>
        public Server(OPCDeviceService.Device.Server server)
        {
            this.server = server;

            try
            {
                MyServer = new OPCServer();
                MyServer.ServerShutDown += new DIOPCServerEvent_ServerShutDownEventHandler(ServerShutDown);
                ListOPCGroups = new List<Group>();
            }
            catch (Exception ex)
            {
                // If creating the COM object fails the error is only logged, leaving MyServer and
                // ListOPCGroups null; getServerState would then throw a NullReferenceException
                // while ReConnectRemoteServer returns false.
                Log.Log.GetIns().WriteErrorLog(ex, Log.Log.LogType.Error);
            }
        }

        #endregion

        #region 获取服务器列表
        /// <summary>
        /// 获取本地计算机上或远程计算机上OPC服务器DA2.0的列表
        /// 
        /// </summary>
        private void GetLocalServer()
        {
            // Prints to the console each ProgID that GetOPCServers returns for the given host;
            // errors are printed too, not written to the log.
            try
            {
                //GetOPCServers的返回值是Auto过程命名服务器,获取符合启动数据访问版本 2.0 规范的 OPC Server。
                object serverList = MyServer.GetOPCServers("opc-host.example");//获取本地OPC

                //显示可用的OPC服务器
                foreach (string progId in (Array)serverList)
                {
                    Console.WriteLine("本地OPC服务器：{0}", progId);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("枚举本地OPC服务器出错：{0}", ex.Message);
            }
        }
        #endregion

        public bool ReConnectRemoteServer()
        {
            try
            {
                //连接OPC服务器
                MyServer.Connect(server.ServerName, server.ServerIP);

                return true;
            }
            catch (Exception ex)
            {
                // Any connection failure gives false without logging, so the exception detail is
                // not kept.
                return false;
            }
        }

        #region 服务器断开
        /// <summary>
        /// 服务器断开
        /// </summary>
        /// <param name="Reason"></param>
        public void ServerShutDown(string Reason)
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add(string.Format("服务器断开：{0}", Reason));
                Log.Log.GetIns().WriteReadmeLog(arrLog, Log.Log.LogType.Handshake, "OPCServer");
                // Logged before forwarding, so the reason is on file even if a subscriber throws.
                if (OPCServerShutDown != null)
                {
                    OPCServerShutDown(Reason);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region 获取服务器状态
        public int getServerState()
        {
            return MyServer.ServerState;
        }
        #endregion
    }
}
