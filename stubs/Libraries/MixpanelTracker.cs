// Stand-in for Mixpanel.NET's MixpanelTracker, an outside library that no registry here serves.
// An analytics service is not rebuilt: events are queued and Flush writes them to Trace.
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Mixpanel.NET.Events
{
    public class MixpanelTracker
    {
        private readonly string token;
        private readonly List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();

        public MixpanelTracker(string token)
        {
            this.token = token;
        }

        public void Track(string eventName, IDictionary<string, object> properties)
        {
            var eventProperties = new Dictionary<string, object>(properties) { ["token"] = token };
            lock (queue)
            {
                queue.Add(new Dictionary<string, object> { ["event"] = eventName, ["properties"] = eventProperties });
            }
        }

        public void Flush()
        {
            lock (queue)
            {
                foreach (var queuedEvent in queue)
                {
                    Trace.WriteLine(JsonConvert.SerializeObject(queuedEvent));
                }
                queue.Clear();
            }
        }
    }
}
