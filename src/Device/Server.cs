/*
 * Holds a server's address, name, default group settings and its configured groups and channels as
 * plain properties with no behavior. Both lists are null until assigned. Nothing here keeps a
 * group's ChannelName, the server's own groups and each Channel's groups in agreement.
 */
using System.Collections.Generic;

namespace OPCDeviceService.Device
{
    public class Server
    {
        private string serverip;
        public string ServerIP
        {
            get { return serverip; }
            set { serverip = value; }
        }
        private string servername;
        public string ServerName
        {
            get { return servername; }
            set { servername = value; }
        }
        /// <summary>
        /// The three default group settings are only stored here; when unset they read as false and
        /// 0.
        /// </summary>
        private bool defaultGroupIsActive;
        public bool DefaultGroupIsActive
        {
            get { return defaultGroupIsActive; }
            set { defaultGroupIsActive = value; }
        }
        private float defaultGroupDeadband;
        public float DefaultGroupDeadband
        {
            get { return defaultGroupDeadband; }
            set { defaultGroupDeadband = value; }
        }
        private int defaultGroupUpdateRate;
        public int DefaultGroupUpdateRate
        {
            get { return defaultGroupUpdateRate; }
            set { defaultGroupUpdateRate = value; }
        }
        private string channelName;
        public string ChannelName
        {
            get { return channelName; }
            set { channelName = value; }
        }
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private List<Group> list_group;
        public List<Group> listGroups
        {
            get { return list_group; }
            set { list_group = value; }
        }
        /// <summary>
        /// Each Channel carries its own listGroups, so groups can be reached either directly
        /// through listGroups or per channel.
        /// </summary>
        private List<Channel> list_channel;
        public List<Channel> listChannels
        {
            get { return list_channel; }
            set { list_channel = value; }
        }
    }
}
