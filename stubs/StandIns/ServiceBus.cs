// Stand-in for Azure Service Bus: a small broker built on AMQPNetLite's ContainerHost. One port
// (5672) takes both AMQP and the admin API's plain HTTP, told apart by the first byte. It keeps
// subscriptions with a "<property> = @param" filter, delivers in peek-lock, redelivers when a lock
// runs out (up to MaxDeliveryCount), and keeps what is sent to each topic. For whoever plays the
// platform's side: POST /send/{topic} sends a request, GET /sent/{topic} lists what was sent.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Amqp;
using Amqp.Framing;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Types;

namespace StandIns
{
    public static class ServiceBus
    {
        public const int Port = 5672;
        public const int AmqpPort = 5673;
        public const int AdminPort = 5674;
        /// <summary>
        /// The lock always lasts 30 seconds in this stub, whatever LockDuration the subscription
        /// PUT asks for, while Azure Service Bus keeps the lock duration set when the subscription
        /// is created.
        /// </summary>
        static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(30);
        static readonly object Sync = new();
        static readonly Dictionary<string, Subscription> Subscriptions = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, List<object>> Sent = new(StringComparer.OrdinalIgnoreCase);
        static long sequenceNumber;
        static Timer? lockTimer;

        class Entry
        {
            public required Message Message;
            public long SequenceNumber;
            public DateTime Enqueued;
            public DateTime LockedUntil;
            public int DeliveryCount;
        }

        class Subscription
        {
            public required string Topic;
            public string? Property;
            public object? Value;
            public int MaxDeliveryCount = 10;
            public readonly List<Entry> Available = new();
            // Keyed by the message each entry went out as, which its disposition hands back.
            public readonly Dictionary<Message, Entry> Locked = new();
            public readonly List<SubscriptionEndpoint> Receivers = new();
        }

        public static void Start()
        {
            var host = new ContainerHost(new Uri($"amqp://127.0.0.1:{AmqpPort}"));
            // The client offers only MSSBCBS, a mechanism that carries no credentials.
            host.Listeners[0].SASL.EnableMechanism("MSSBCBS", SaslProfile.Anonymous);
            host.RegisterRequestProcessor("$cbs", new TokenProcessor());
            host.RegisterLinkProcessor(new LinkProcessor());
            host.Open();
            Program.Listen(Port, Route);
            lockTimer = new Timer(_ => ExpireLocks(), null, 1000, 1000);
        }

        // Hands each connection to the AMQP listener ('A' starts the AMQP header) or to the admin API.
        static async Task Route(TcpClient client)
        {
            using var inbound = client;
            var stream = client.GetStream();
            var first = new byte[1];
            if (await stream.ReadAsync(first) == 0)
            {
                return;
            }
            using var outbound = new TcpClient();
            await outbound.ConnectAsync(IPAddress.Loopback, first[0] == 'A' ? AmqpPort : AdminPort);
            var target = outbound.GetStream();
            await target.WriteAsync(first);
            await Task.WhenAny(stream.CopyToAsync(target), target.CopyToAsync(stream));
        }

        public static void MapAdmin(WebApplication app)
        {
            var host = $"*:{Port}";
            app.MapGet("/{topic}/Subscriptions/{name}", (string topic, string name) =>
            {
                lock (Sync)
                {
                    var found = Subscriptions.TryGetValue($"{topic}/{name}", out var subscription);
                    Program.Log("servicebus", $"GET subscription {topic}/{name}: {(found ? 200 : 404)}");
                    return found ? SubscriptionEntry(name, subscription!, 200) : Results.NotFound();
                }
            }).RequireHost(host);

            app.MapPut("/{topic}/Subscriptions/{name}", async (string topic, string name, HttpRequest request) =>
            {
                var xml = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                string? Find(string localName) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
                var subscription = new Subscription { Topic = topic };
                // Only a filter of the single form property = @param is understood here; any other
                // SqlExpression leaves Property null, so the subscription takes every message on
                // the topic, whereas Azure Service Bus evaluates the whole SQL filter, with AND,
                // OR and other operators.
                var match = Regex.Match(Find("SqlExpression") ?? "", @"^\s*(\w+)\s*=\s*(@\w+)\s*$");
                if (match.Success)
                {
                    subscription.Property = match.Groups[1].Value;
                    subscription.Value = xml.Descendants().Where(e => e.Name.LocalName == "KeyValueOfstringanyType")
                        .FirstOrDefault(e => e.Elements().First().Value == match.Groups[2].Value)?.Elements().Last().Value;
                }
                if (int.TryParse(Find("MaxDeliveryCount"), out var maxDeliveryCount))
                {
                    subscription.MaxDeliveryCount = maxDeliveryCount;
                }
                lock (Sync)
                {
                    // A PUT for an existing name replaces that subscription here, and one under a
                    // topic never created still succeeds; Azure Service Bus answers the first with
                    // 409 Conflict and needs the topic to exist.
                    Subscriptions[$"{topic}/{name}"] = subscription;
                }
                Program.Log("servicebus", $"PUT subscription {topic}/{name} where {subscription.Property} = {subscription.Value}: 201");
                return SubscriptionEntry(name, subscription, 201);
            }).RequireHost(host);

            app.MapPost("/send/{topic}", async (string topic, HttpRequest request) =>
            {
                var json = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
                var message = new Message
                {
                    BodySection = new Data { Binary = System.Text.Encoding.UTF8.GetBytes(json["body"]?.GetValue<string>() ?? "") },
                    Properties = new Properties { MessageId = Guid.NewGuid().ToString(), CorrelationId = json["correlationId"]?.GetValue<string>() },
                    ApplicationProperties = new ApplicationProperties()
                };
                foreach (var (key, value) in json["properties"]?.AsObject() ?? new JsonObject())
                {
                    message.ApplicationProperties[key] = AmqpValue(value);
                }
                Publish(topic, message);
                return Results.Accepted();
            }).RequireHost(host);

            app.MapGet("/sent/{topic}", (string topic) =>
            {
                lock (Sync)
                {
                    return Results.Json(Sent.GetValueOrDefault(topic) ?? new List<object>());
                }
            }).RequireHost(host);
        }

        // A JSON string that reads as an ISO date becomes an AMQP timestamp, a whole number an int.
        static object? AmqpValue(JsonNode? value)
        {
            if (value is null)
            {
                return null;
            }
            if (value.GetValueKind() == JsonValueKind.String)
            {
                var text = value.GetValue<string>();
                return Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}") && DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) ? date : text;
            }
            if (value.GetValueKind() == JsonValueKind.Number)
            {
                return value.GetValue<JsonElement>().TryGetInt32(out var number) ? number : (object)value.GetValue<double>();
            }
            return value.GetValue<bool>();
        }

        /// <summary>
        /// The description sent back holds only LockDuration and MaxDeliveryCount, while Azure
        /// Service Bus returns every property of the subscription, such as its status and message
        /// counts.
        /// </summary>
        static IResult SubscriptionEntry(string name, Subscription subscription, int status)
        {
            XNamespace atom = "http://www.w3.org/2005/Atom";
            XNamespace sb = "http://schemas.microsoft.com/netservices/2010/10/servicebus/connect";
            var entry = new XElement(atom + "entry",
                new XElement(atom + "title", name),
                new XElement(atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(sb + "SubscriptionDescription",
                        new XElement(sb + "LockDuration", System.Xml.XmlConvert.ToString(LockDuration)),
                        new XElement(sb + "MaxDeliveryCount", subscription.MaxDeliveryCount))));
            return Results.Content(entry.ToString(), "application/atom+xml", null, status);
        }

        static void Publish(string topic, Message message)
        {
            lock (Sync)
            {
                var properties = message.Properties ?? new Properties();
                // The time-to-live is only recorded here and never makes a message expire, whereas
                // Azure Service Bus drops or dead-letters a message once its time-to-live passes.
                var ttl = message.Header?.Ttl;
                var body = message.BodySection is Data data ? System.Text.Encoding.UTF8.GetString(data.Binary) : message.Body?.ToString();
                if (!Sent.TryGetValue(topic, out var sent))
                {
                    Sent[topic] = sent = new List<object>();
                }
                sent.Add(new { correlationId = properties.CorrelationId, sessionId = properties.GroupId, timeToLive = ttl, body });
                var routed = Subscriptions.Values.Where(s => s.Topic.Equals(topic, StringComparison.OrdinalIgnoreCase)
                    && (s.Property == null || Equals(message.ApplicationProperties?[s.Property]?.ToString(), s.Value))).ToList();
                foreach (var subscription in routed)
                {
                    subscription.Available.Add(new Entry { Message = message, SequenceNumber = ++sequenceNumber, Enqueued = DateTime.UtcNow });
                    Deliver(subscription);
                }
                Program.Log("servicebus", $"message {properties.CorrelationId} to {topic}: {routed.Count} subscription(s)");
            }
        }

        static void Deliver(Subscription subscription)
        {
            foreach (var receiver in subscription.Receivers)
            {
                while (receiver.Credit > 0 && subscription.Available.Count > 0)
                {
                    var entry = subscription.Available[0];
                    subscription.Available.RemoveAt(0);
                    entry.LockedUntil = DateTime.UtcNow + LockDuration;
                    entry.DeliveryCount++;
                    receiver.Credit--;
                    var annotations = new MessageAnnotations();
                    annotations[new Symbol("x-opt-locked-until")] = entry.LockedUntil;
                    annotations[new Symbol("x-opt-sequence-number")] = entry.SequenceNumber;
                    annotations[new Symbol("x-opt-enqueued-time")] = entry.Enqueued;
                    var message = new Message
                    {
                        Header = new Header { DeliveryCount = (uint)entry.DeliveryCount - 1 },
                        MessageAnnotations = annotations,
                        Properties = entry.Message.Properties,
                        ApplicationProperties = entry.Message.ApplicationProperties,
                        BodySection = entry.Message.BodySection
                    };
                    subscription.Locked[message] = entry;
                    SendWithTag(receiver.Link, message, Guid.NewGuid().ToByteArray());
                }
                if (receiver.Link.IsDraining && subscription.Available.Count == 0)
                {
                    receiver.Credit = 0;
                    receiver.Link.CompleteDrain();
                }
            }
        }

        // AMQPNetLite tags each delivery with a 4-byte counter, while the Service Bus client reads
        // the tag as the message's 16-byte lock token; so the delivery is sent here as the link's
        // own SendMessage would, with the lock token as its tag.
        static void SendWithTag(ListenerLink link, Message message, byte[] tag)
        {
            const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var assembly = typeof(ListenerLink).Assembly;
            var deliveryCount = typeof(ListenerLink).GetField("deliveryCount", Members)!;
            var credit = typeof(ListenerLink).GetField("credit", Members)!;
            var sequenceNumber = assembly.GetType("Amqp.SequenceNumber")!;
            lock (typeof(Link).GetProperty("ThisLock", Members)!.GetValue(link)!)
            {
                var count = (int)sequenceNumber.GetField("sequenceNumber", Members)!.GetValue(deliveryCount.GetValue(link))!;
                deliveryCount.SetValue(link, Activator.CreateInstance(sequenceNumber, Members, null, new object[] { (uint)(count + 1) }, null));
                credit.SetValue(link, (uint)credit.GetValue(link)! - 1);
            }
            var delivery = Activator.CreateInstance(assembly.GetType("Amqp.Delivery")!, true)!;
            void Set(string name, object value)
            {
                var property = delivery.GetType().GetProperty(name, Members);
                if (property != null)
                {
                    property.SetValue(delivery, value);
                }
                else
                {
                    delivery.GetType().GetField(name, Members)!.SetValue(delivery, value);
                }
            }
            Set("Handle", link.Handle);
            Set("Message", message);
            Set("Buffer", message.Encode());
            Set("Link", link);
            Set("Settled", link.SettleOnSend);
            Set("Tag", tag);
            typeof(Session).GetMethod("SendDelivery", Members)!.Invoke(link.Session, new object[] { delivery });
        }

        static void ExpireLocks()
        {
            lock (Sync)
            {
                foreach (var subscription in Subscriptions.Values)
                {
                    foreach (var (message, entry) in subscription.Locked.Where(l => l.Value.LockedUntil < DateTime.UtcNow).ToList())
                    {
                        subscription.Locked.Remove(message);
                        // A message whose delivery count has reached MaxDeliveryCount is simply
                        // dropped here, while Azure Service Bus moves it to the subscription's
                        // dead-letter subqueue.
                        if (entry.DeliveryCount < subscription.MaxDeliveryCount)
                        {
                            subscription.Available.Insert(0, entry);
                        }
                    }
                    Deliver(subscription);
                }
            }
        }

        // Answers each put-token request on the claims-based security node as accepted.
        class TokenProcessor : IRequestProcessor
        {
            public int Credit => 100;

            public void Process(RequestContext requestContext)
            {
                // The token itself is never read, so any token or none is accepted, whereas Azure
                // Service Bus refuses a put-token whose token is invalid.
                var reply = new Message
                {
                    Properties = new Properties { CorrelationId = requestContext.Message.Properties.MessageId },
                    ApplicationProperties = new ApplicationProperties()
                };
                reply.ApplicationProperties["status-code"] = 202;
                reply.ApplicationProperties["status-description"] = "Accepted";
                requestContext.Complete(reply);
            }
        }

        class LinkProcessor : ILinkProcessor
        {
            public void Process(AttachContext attachContext)
            {
                if (!attachContext.Link.Role)
                {
                    // The client receives from "/{topic}/Subscriptions/{name}".
                    var address = ((Source)attachContext.Attach.Source).Address.Trim('/');
                    var parts = address.Split('/');
                    lock (Sync)
                    {
                        // Only subscription paths can be received from here; a queue or a
                        // dead-letter path such as ".../$deadletterqueue" is answered with
                        // not-found, though Azure Service Bus serves both.
                        if (parts.Length != 3 || !Subscriptions.TryGetValue($"{parts[0]}/{parts[2]}", out var subscription))
                        {
                            attachContext.Complete(new Error(ErrorCode.NotFound) { Description = $"{address} not found" });
                            return;
                        }
                        var endpoint = new SubscriptionEndpoint(subscription, attachContext.Link);
                        subscription.Receivers.Add(endpoint);
                        attachContext.Complete(endpoint, 0);
                    }
                    Program.Log("servicebus", $"receiver attached to {address}");
                }
                else
                {
                    var topic = ((Target)attachContext.Attach.Target).Address.Trim('/');
                    attachContext.Attach.MaxMessageSize = 256 * 1024;
                    attachContext.Complete(new TopicEndpoint(topic), 100);
                    Program.Log("servicebus", $"sender attached to {topic}");
                }
            }
        }

        class TopicEndpoint(string topic) : LinkEndpoint
        {
            public override void OnMessage(MessageContext messageContext)
            {
                Publish(topic, messageContext.Message);
                messageContext.Complete();
            }

            public override void OnFlow(FlowContext flowContext)
            {
            }

            public override void OnDisposition(DispositionContext dispositionContext)
            {
                dispositionContext.Complete();
            }
        }

        class SubscriptionEndpoint(Subscription subscription, ListenerLink link) : LinkEndpoint
        {
            public readonly ListenerLink Link = link;
            public int Credit;

            public override void OnFlow(FlowContext flowContext)
            {
                lock (Sync)
                {
                    // The same rule as the link's own count: a flow that adds nothing clears it.
                    Credit = flowContext.Messages > 0 ? Credit + flowContext.Messages : 0;
                    Deliver(subscription);
                }
            }

            public override void OnDisposition(DispositionContext dispositionContext)
            {
                lock (Sync)
                {
                    if (!subscription.Locked.Remove(dispositionContext.Message, out var entry))
                    {
                        dispositionContext.Complete(new Error(new Symbol("com.microsoft:message-lock-lost")) { Description = "The lock on the message has expired." });
                        return;
                    }
                    // Every outcome other than Accepted, Rejected included, puts the message back
                    // at the head here; Azure Service Bus dead-letters a message settled as
                    // Rejected.
                    if (dispositionContext.DeliveryState is not Accepted)
                    {
                        subscription.Available.Insert(0, entry);
                    }
                    dispositionContext.Complete();
                    Program.Log("servicebus", $"message {entry.Message.Properties?.CorrelationId} {(dispositionContext.DeliveryState is Accepted ? "completed" : "released")}");
                    Deliver(subscription);
                }
            }

            public override void OnLinkClosed(ListenerLink closed, Error error)
            {
                lock (Sync)
                {
                    subscription.Receivers.Remove(this);
                }
            }
        }
    }
}
