// Stand-in for the Service Bus: an AMQP 1.0 broker (AMQPNetLite's ContainerHost) on loopback that
// keeps each topic subscription's messages until a receiver of that subscription accepts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Amqp;
using Amqp.Framing;
using Amqp.Handler;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Types;

namespace Sign.Server
{
    public class Broker
    {
        readonly int port;
        readonly Dictionary<string, Subscription> subscriptions = new Dictionary<string, Subscription>();
        ContainerHost host;
        long sequenceNumber;

        public Broker(int port)
        {
            this.port = port;
        }

        public string ConnectionString =>
            $"Endpoint=sb://127.0.0.1:{port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=lokal;UseDevelopmentEmulator=true";

        public void Start()
        {
            host = new ContainerHost(new Uri($"amqp://127.0.0.1:{port}"));
            // Every client gets in without any credential check, whereas Service Bus authenticates
            // the connection.
            host.Listeners[0].SASL.EnableMechanism((Symbol)"MSSBCBS", new AcceptAllProfile());
            host.Listeners[0].HandlerFactory = listener => new LockTokenHandler();
            host.RegisterRequestProcessor("$cbs", new TokenProcessor());
            host.RegisterLinkProcessor(new SubscriptionLinkProcessor(this));
            host.Open();
        }

        public void Stop() => host?.Close();

        Subscription GetSubscription(string address)
        {
            lock (subscriptions)
            {
                address = address.Trim('/').ToLowerInvariant();
                if (!subscriptions.TryGetValue(address, out var subscription))
                    subscriptions[address] = subscription = new Subscription();
                return subscription;
            }
        }

        public void Publish(string topic, string subscription, string body)
        {
            var message = new Message
            {
                BodySection = new Data { Binary = Encoding.UTF8.GetBytes(body) },
                Properties = new Properties { MessageId = Guid.NewGuid().ToString() },
                MessageAnnotations = new MessageAnnotations()
            };
            message.MessageAnnotations[(Symbol)"x-opt-sequence-number"] = Interlocked.Increment(ref sequenceNumber);
            message.MessageAnnotations[(Symbol)"x-opt-enqueued-time"] = DateTime.UtcNow;
            message.MessageAnnotations[(Symbol)"x-opt-locked-until"] = DateTime.UtcNow.AddHours(1);
            GetSubscription(topic + "/Subscriptions/" + subscription).Add(message);
        }

        /// <summary>The messages of one subscription and the credit its receivers gave.</summary>
        class Subscription : LinkEndpoint
        {
            readonly Queue<Message> pending = new Queue<Message>();
            readonly Dictionary<ListenerLink, int> credits = new Dictionary<ListenerLink, int>();

            public void Add(Message message)
            {
                lock (this)
                {
                    pending.Enqueue(message);
                    Deliver();
                }
            }

            void Deliver()
            {
                while (pending.Count > 0)
                {
                    var link = credits.FirstOrDefault(c => c.Value > 0).Key;
                    if (link == null)
                        return;
                    credits[link]--;
                    var message = pending.Dequeue();
                    link.SendMessage(new Message { BodySection = message.BodySection, Properties = message.Properties, MessageAnnotations = message.MessageAnnotations });
                }
            }

            public override void OnFlow(FlowContext flowContext)
            {
                lock (this)
                {
                    credits.TryGetValue(flowContext.Link, out var credit);
                    credits[flowContext.Link] = Math.Max(0, credit + flowContext.Messages);
                    Deliver();
                }
            }

            /// <summary>An accepted message is done; any other outcome puts it back.</summary>
            public override void OnDisposition(DispositionContext dispositionContext)
            {
                // Every outcome other than Accepted, including Rejected, puts the message back at
                // the end of the queue with no delivery count; Service Bus moves a rejected
                // message to the dead-letter queue instead.
                if (!(dispositionContext.DeliveryState is Accepted))
                    Add(dispositionContext.Message);
                if (!dispositionContext.Settled)
                    dispositionContext.Complete();
            }

            public override void OnLinkClosed(ListenerLink link, Error error)
            {
                lock (this)
                    credits.Remove(link);
            }
        }

        class SubscriptionLinkProcessor : ILinkProcessor
        {
            readonly Broker broker;

            public SubscriptionLinkProcessor(Broker broker)
            {
                this.broker = broker;
            }

            public void Process(AttachContext attachContext)
            {
                attachContext.Attach.MaxMessageSize = 1024 * 1024;
                // Sender links and links without a source are refused, whereas Service Bus also
                // accepts senders that publish to a topic.
                if (attachContext.Link.Role || !(attachContext.Attach.Source is Source source))
                    attachContext.Complete(new Error(ErrorCode.NotAllowed) { Description = "Nur Empfang von Abonnements" });
                else
                    attachContext.Complete(broker.GetSubscription(source.Address), 0);
            }
        }

        /// <summary>Answers every put-token on $cbs as accepted.</summary>
        class TokenProcessor : IRequestProcessor
        {
            public int Credit => 100;

            public void Process(RequestContext requestContext)
            {
                var response = new Message
                {
                    Properties = new Properties { CorrelationId = requestContext.Message.Properties?.MessageId },
                    ApplicationProperties = new ApplicationProperties()
                };
                // Status 202 is given to every token request without looking at the token's
                // signature or expiry, whereas Service Bus rejects an invalid token.
                response.ApplicationProperties["status-code"] = 202;
                requestContext.Complete(response);
            }
        }

        /// <summary>The client's SASL mechanism: every client is let in.</summary>
        class AcceptAllProfile : SaslProfile
        {
            public AcceptAllProfile() : base((Symbol)"MSSBCBS") { }

            protected override DescribedList GetStartCommand(string hostname) => null;

            protected override DescribedList OnCommand(DescribedList command) =>
                command is SaslInit ? new SaslOutcome { Code = SaslCode.Ok } : null;

            protected override ITransport UpgradeTransport(ITransport transport) => transport;
        }

        /// <summary>Gives each delivery a Guid as its tag: the client reads its lock token there.</summary>
        class LockTokenHandler : IHandler
        {
            public bool CanHandle(EventId id) => id == EventId.SendDelivery;

            public void Handle(Event protocolEvent)
            {
                if (protocolEvent.Context is IDelivery delivery)
                    delivery.Tag = Guid.NewGuid().ToByteArray();
            }
        }
    }
}
