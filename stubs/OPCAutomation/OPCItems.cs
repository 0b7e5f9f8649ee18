// Stand-in for the OPC DA Automation wrapper's items: see OPCServer.cs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace OPCAutomation
{
    /// <summary>
    /// Keeps the group's items in the order they were added and maps each one to a file named by
    /// its ItemID, whose text is parsed on read and rewritten on write.
    /// </summary>
    public class OPCItems
    {
        private readonly OPCServer server;
        private readonly List<OPCItem> items = new List<OPCItem>();

        internal OPCItems(OPCServer server)
        {
            this.server = server;
        }

        /// <summary>Adds the tag, creating its file holding False when there is none.</summary>
        public OPCItem AddItem(string ItemID, int ClientHandle)
        {
            lock (items)
            {
                OPCItem item = new OPCItem(server, ItemID, ClientHandle, items.Count + 1);
                lock (server.FileLock)
                {
                    try
                    {
                        // Any ItemID is accepted and given a file, unlike the real wrapper, which
                        // raises an error for an item the server does not know.
                        using (StreamWriter writer = new StreamWriter(new FileStream(item.Path, FileMode.CreateNew)))
                        {
                            writer.Write("False");
                        }
                    }
                    catch (IOException)
                    {
                        // the tag's file is there already
                    }
                }
                items.Add(item);
                return item;
            }
        }

        internal OPCItem[] ToArray()
        {
            lock (items)
            {
                return items.ToArray();
            }
        }

        internal OPCItem Find(object ServerHandle)
        {
            return ToArray().FirstOrDefault(n => n.ServerHandle.Equals(ServerHandle));
        }
    }

    public class OPCItem
    {
        private readonly OPCServer server;

        internal OPCItem(OPCServer server, string ItemID, int ClientHandle, int ServerHandle)
        {
            this.server = server;
            this.ItemID = ItemID;
            this.ClientHandle = ClientHandle;
            this.ServerHandle = ServerHandle;
        }

        public string ItemID { get; }
        public int ClientHandle { get; }
        public int ServerHandle { get; }

        internal string Path => System.IO.Path.Combine(server.Folder, ItemID);

        /// <summary>The tag's value; throws when its file cannot be read.</summary>
        internal object Read()
        {
            string text = "";
            for (int tries = 0; text.Length == 0 && tries < 2; tries++)
            {
                // a shell's `echo True > tag` empties the file a moment before writing it
                Thread.Sleep(tries * 20);
                lock (server.FileLock)
                {
                    text = File.ReadAllText(Path).Trim();
                }
            }
            if (bool.TryParse(text, out bool b))
            {
                return b;
            }
            if (int.TryParse(text, out int i))
            {
                return i;
            }
            return text;
        }

        /// <summary>Stores the value converted to the tag's type.</summary>
        internal void Write(object value)
        {
            object old = Read();
            object converted = old is bool ? System.Convert.ToBoolean(value) : old is int ? System.Convert.ToInt32(value) : (object)System.Convert.ToString(value);
            lock (server.FileLock)
            {
                File.WriteAllText(Path, converted.ToString());
            }
        }
    }
}
