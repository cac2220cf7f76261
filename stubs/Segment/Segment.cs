// Stand-in for the Segment analytics library (not its code): it takes events and sends nothing.
using System.Collections.Generic;
using Segment.Model;

namespace Segment.Model
{
    /// <summary>The properties of one event, by name.</summary>
    public class Properties : Dictionary<string, object> { }
}

namespace Segment
{
    /// <summary>The one client of the process.</summary>
    public static class Analytics
    {
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey) => Client = new Client(writeKey);
    }

    /// <summary>An event that the client has taken.</summary>
    public class TrackedEvent
    {
        public string UserId { get; set; }
        public string Event { get; set; }
        public Properties Properties { get; set; }
    }

    public class Client
    {
        private readonly List<TrackedEvent> queue = new List<TrackedEvent>();

        public Client(string writeKey) { WriteKey = writeKey; }

        public string WriteKey { get; }

        /// <summary>The events taken since the last flush (stand-in: nothing is ever sent).</summary>
        public IList<TrackedEvent> Queue { get { lock (queue) return queue.ToArray(); } }

        public void Track(string userId, string eventName, Properties properties)
        {
            lock (queue) queue.Add(new TrackedEvent { UserId = userId, Event = eventName, Properties = properties ?? new Properties() });
        }

        /// <summary>Drops the queued events; the stand-in has nowhere to send them.</summary>
        public void Flush()
        {
            lock (queue) queue.Clear();
        }
    }
}
