using System.Collections.Generic;
using Microsoft.AspNet.SignalR.Hubs;

namespace Brabenia.TimeCard.WebServer.WebSockets
{
    /// <summary>
    /// The clients of a hub context, as a hub method sees its callers when the server itself calls
    /// it: every message goes to the clients the hub context reaches; there is no calling client.
    /// </summary>
    public sealed class HubContextCaller : IHubCallerConnectionContext<object>
    {
        private readonly IHubConnectionContext<dynamic> clients;

        public HubContextCaller(IHubConnectionContext<dynamic> clients)
        {
            this.clients = clients;
        }

        public object All => clients.All;
        public object Caller => null;
        dynamic IHubCallerConnectionContext<object>.CallerState => null;
        public object Others => clients.All;
        public object AllExcept(params string[] excludeConnectionIds) => clients.AllExcept(excludeConnectionIds);
        public object Client(string connectionId) => clients.Client(connectionId);
        public object Clients(IList<string> connectionIds) => clients.Clients(connectionIds);
        public object Group(string groupName, params string[] excludeConnectionIds) => clients.Group(groupName, excludeConnectionIds);
        public object Groups(IList<string> groupNames, params string[] excludeConnectionIds) => clients.Groups(groupNames, excludeConnectionIds);
        public object OthersInGroup(string groupName) => clients.Group(groupName);
        public object OthersInGroups(IList<string> groupNames) => clients.Groups(groupNames);
        public object User(string userId) => clients.User(userId);
        public object Users(IList<string> userIds) => clients.Users(userIds);
    }
}
