/*
 * Describes one item as plain properties; the wrapper group passes ItemID and ClientHandle to
 * AddItem and writes the returned ServerHandle back here.
 */
using System;

namespace OPCDeviceService.Device
{
    public class Item
    {
        private string itemId;
        public string ItemID
        {
            get { return itemId; }
            set { itemId = value; }
        }
        /// <summary>
        /// The server returns this value in the ClientHandles arrays of data change and async read
        /// notifications, so handlers use it to tell items apart within a group.
        /// </summary>
        private int clienthandle;
        public int ClientHandle
        {
            get { return clienthandle; }
            set { clienthandle = value; }
        }
        /// <summary>
        /// Zero until InitLoad stores the handle the OPC server assigned; reads and writes address
        /// the item by this value.
        /// </summary>
        private int serverhandle;
        public int ServerHandle
        {
            get { return serverhandle; }
            set { serverhandle = value; }
        }
        private int decimaldigit;
        public int DecimalDigit
        {
            get { return decimaldigit; }
            set { decimaldigit = value; }
        }
        private int byte1;
        public int Byte
        {
            get { return byte1; }
            set { byte1 = value; }
        }
        private string type;
        public string Type
        {
            get { return type; }
            set { type = value; }
        }
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
