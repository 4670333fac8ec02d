// Stand-in for the host's messaging: one in-process bus that delivers each message synchronously to
// the filters registered for its id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.Messaging
{
    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class EndPointIdentityData
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class Message
    {
        public string MessageId { get; set; }
        public object Data { get; set; }
        public FQID RelatedFQID { get; set; }
        public EndPointIdentityData ExternalMessageSourceEndPoint { get; set; }

        public Message(string messageId) { MessageId = messageId; }

        public Message(string messageId, object data) : this(messageId) { Data = data; }

        public Message(string messageId, FQID relatedFQID, object data) : this(messageId, data) { RelatedFQID = relatedFQID; }
    }

    public static class MessageId
    {
        public static class Control
        {
            public const string TriggerCommand = "Control.TriggerCommand";
        }
    }

    public class CommunicationIdFilter
    {
        public string MessageId { get; }
        public CommunicationIdFilter(string messageId) { MessageId = messageId; }
    }

    public class MapResponseDataInstance
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class MessageCommunication
    {
        internal static readonly MessageCommunication Bus = new MessageCommunication();

        private readonly Dictionary<object, KeyValuePair<string, MessageReceiver>> _filters =
            new Dictionary<object, KeyValuePair<string, MessageReceiver>>();

        /// <summary>
        /// Fixed at true in this stub, while the host's property reports whether its connection to
        /// the event server is up.
        /// </summary>
        public bool IsConnected => true;

        public object RegisterCommunicationFilter(MessageReceiver receiver, CommunicationIdFilter filter)
        {
            var token = new object();
            lock (_filters)
            {
                _filters[token] = new KeyValuePair<string, MessageReceiver>(filter.MessageId, receiver);
            }
            return token;
        }

        public void UnRegisterCommunicationFilter(object token)
        {
            lock (_filters)
            {
                if (token != null)
                {
                    _filters.Remove(token);
                }
            }
        }

        /// <summary>
        /// The destination is ignored here and every filter registered for the message id receives
        /// the message, unlike the host, which sends it to the given destination.
        /// </summary>
        public void TransmitMessage(Message message, EndPointIdentityData destination, EndPointIdentityData sender, FQID relatedFQID)
        {
            message.ExternalMessageSourceEndPoint = sender ?? message.ExternalMessageSourceEndPoint ?? new EndPointIdentityData();
            Deliver(message, relatedFQID, null);
        }

        internal void Deliver(Message message, FQID destination, FQID sender)
        {
            List<MessageReceiver> receivers;
            lock (_filters)
            {
                receivers = _filters.Values.Where(x => x.Key == message.MessageId).Select(x => x.Value).ToList();
            }
            foreach (var receiver in receivers)
            {
                try
                {
                    receiver(message, destination, sender);
                }
                catch (Exception e)
                {
                    EnvironmentManager.Instance.Log(true, "MessageCommunication", message.MessageId + ": " + e);
                }
            }
        }
    }

    public static class MessageCommunicationManager
    {
        public enum SecurityLevel { None, High }

        public static SecurityLevel Security { get; set; }

        /// <summary>
        /// Start and Stop do nothing in this stub, and Get hands back one shared bus for any server
        /// id; in the host, Start opens the communication for that server and must come before Get.
        /// </summary>
        public static void Start(ServerId serverId) { }

        public static void Stop(ServerId serverId) { }

        public static MessageCommunication Get(ServerId serverId) => MessageCommunication.Bus;
    }
}
