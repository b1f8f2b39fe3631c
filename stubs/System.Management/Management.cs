// Stand-in for System.Management on machines without WMI (Mono on Linux): only the members that
// FlasherTwo calls. There are no device-change events and no Plug and Play entities here, so a
// watcher raises no events by itself and a search finds nothing.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

#pragma warning disable CS0067 // nothing on this machine reports a device change
        public event EventArrivedEventHandler EventArrived;
#pragma warning restore CS0067

        public void Start()
        {
        }
    }

    public class ManagementBaseObject
    {
        public object this[string propertyName] => null;
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            return Array.Empty<ManagementBaseObject>();
        }
    }
}
