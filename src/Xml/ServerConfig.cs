/*
 * Reads the root element's ServerName and ServerIP attributes, and each Group child with its Item
 * children, into a Device.Server whose lists are filled at once by ToList.
 */
using System.Linq;
using System.Xml.Linq;

namespace OPCDeviceService.Xml
{
    /// <summary>
    /// 读取服务器配置文件
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// 从XML文件加载服务器、组与条目
        /// </summary>
        public static Device.Server Load(string fileName)
        {
            XElement server = XElement.Load(fileName);
            // A missing string attribute becomes null and a missing TransactionID becomes 0. A
            // missing UpdateRate, IsSubscribed or ClientHandle throws, as does text that doesn't
            // parse.
            return new Device.Server
            {
                ServerName = (string)server.Attribute("ServerName"),
                ServerIP = (string)server.Attribute("ServerIP"),
                listGroups = server.Elements("Group").Select(group => new Device.Group
                {
                    Name = (string)group.Attribute("Name"),
                    Handshake = (string)group.Attribute("Handshake"),
                    UpdateRate = (int)group.Attribute("UpdateRate"),
                    IsSubscribed = (bool)group.Attribute("IsSubscribed"),
                    TransactionID = (int?)group.Attribute("TransactionID") ?? 0,
                    listItems = group.Elements("Item").Select(item => new Device.Item
                    {
                        Name = (string)item.Attribute("Name"),
                        ItemID = (string)item.Attribute("ItemID"),
                        ClientHandle = (int)item.Attribute("ClientHandle")
                    }).ToList()
                }).ToList()
            };
        }
    }
}
