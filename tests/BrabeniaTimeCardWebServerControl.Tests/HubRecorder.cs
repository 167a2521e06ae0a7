using System.Collections.Concurrent;
using Microsoft.AspNet.SignalR.Hubs;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Records, inside the web application, every message a hub sends to the browsers.
    /// </summary>
    public sealed class HubRecorder : HubPipelineModule
    {
        public static readonly HubRecorder Instance = new HubRecorder();

        public readonly ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();

        protected override bool OnBeforeOutgoing(IHubOutgoingInvokerContext context)
        {
            Sent.Enqueue(context.Invocation.Method + ": " + string.Join(" ", context.Invocation.Args));
            return true;
        }
    }
}
