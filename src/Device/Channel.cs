/*
 * Pairs a channel name with the list of groups under it; the list is null until assigned, and
 * there is no other behavior.
 */
using System.Collections.Generic;

namespace OPCDeviceService.Device
{
    public class Channel
    {
        private string channelname;
        public string Name
        {
            get { return channelname; }
            set { channelname = value; }
        }
        private List<Group> list_group;
        public List<Group> listGroups
        {
            get { return list_group; }
            set { list_group = value; }
        }
    }
}
