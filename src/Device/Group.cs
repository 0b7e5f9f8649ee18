/*
 * Holds one group's configuration as plain properties with no behavior.
 * OPCDeviceService.Group.InitLoad uses Name as the OPC group name, copies UpdateRate and
 * IsSubscribed onto the OPC group, and adds every entry of listItems, so that list must be
 * non-null by then. The other properties are only stored here.
 */
using System.Collections.Generic;

namespace OPCDeviceService.Device
{
    public class Group
    {
        /// <summary>
        /// Passed to the OPC group as its update rate in milliseconds.
        /// </summary>
        private int updateRate;
        public int UpdateRate
        {
            get { return updateRate; }
            set { updateRate = value; }
        }
        /// <summary>
        /// When false, the wrapper's AsyncRead, AsyncWrite and AsyncRefresh only write a log line
        /// and send nothing to the server.
        /// </summary>
        private bool isSubscribed;
        public bool IsSubscribed
        {
            get { return isSubscribed; }
            set { isSubscribed = value; }
        }
        private bool dataChange;
        public bool DataChange
        {
            get { return dataChange; }
            set { dataChange = value; }
        }
        private bool write;
        public bool Write
        {
            get { return write; }
            set { write = value; }
        }
        private bool read;
        public bool Read
        {
            get { return read; }
            set { read = value; }
        }
        private int transactionID;
        public int TransactionID
        {
            get { return transactionID; }
            set { transactionID = value; }
        }
        private string groupName;
        public string Name
        {
            get { return groupName; }
            set { groupName = value; }
        }
        private string channelName;
        public string ChannelName
        {
            get { return channelName; }
            set { channelName = value; }
        }
        private string handshake;
        public string Handshake
        {
            get { return handshake; }
            set { handshake = value; }
        }
        private List<Item> list_item;
        public List<Item> listItems
        {
            get { return list_item; }
            set { list_item = value; }
        }
    }
}
