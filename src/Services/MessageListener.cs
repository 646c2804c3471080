/*
 * Runs a Service Bus worker listener for one client id. The constructor reads the connection
 * string from Key Vault. StartListeningAsync creates a filtered subscription on the request topic
 * if none exists, then processes one message at a time until cancelled. Each message's RequestType
 * property picks the OrchestratorService call, and the result goes to the response topic,
 * correlated to the request. StopListeningAsync must follow StartListeningAsync to stop the
 * processor.
 */
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using CheopsWorkerService.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CheopsWorkerService.Services
{
    public class MessageListener
    {
        private readonly string ServiceBusConnectionString;
        private const string RequestTopic = "syvetia-cheops-requests";
        private const string ResponseTopic = "syvetia-cheops-responses";

        private readonly string _clientId;
        private ServiceBusSender _responseSender;
        private ServiceBusProcessor _processor;
        private readonly ILogger<MessageListener> _logger;
        private readonly OrchestratorService _orchestratorService;
        public MessageListener(
            IConfiguration configuration,
            ILogger<MessageListener> logger,
            OrchestratorService orchestratorService,
            KeyVaultService keyVaultService)
        {
            _logger = logger;
            _clientId = configuration["AppSettings:ClientId"];
            // The secret is fetched synchronously, so constructing the listener blocks on Key
            // Vault and throws if the secret cannot be read.
            ServiceBusConnectionString = keyVaultService.Client.GetSecret("ServiceBusConnectionString").Value.Value;
            _orchestratorService = orchestratorService;
        }

        public async Task StartListeningAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("#cheops #worker Queue listener started for client {ClientId}", _clientId);
            try
            {
                var adminClient = new ServiceBusAdministrationClient(ServiceBusConnectionString);
                var client = new ServiceBusClient(ServiceBusConnectionString);

                // The subscription name is the client id, so each client gets one subscription.
                // Its SQL rule passes only messages whose ClientId property equals this client's
                // id.
                if (!await adminClient.SubscriptionExistsAsync(RequestTopic, _clientId))
                {
                    var subscriptionOptions = new CreateSubscriptionOptions(RequestTopic, _clientId);
                    var filter = new SqlRuleFilter("ClientId = @ClientId");
                    filter.Parameters.Add("@ClientId", _clientId);
                    var ruleOptions = new CreateRuleOptions
                    {
                        Name = "ClientIdFilterRule",
                        Filter = filter
                    };
                    await adminClient.CreateSubscriptionAsync(subscriptionOptions, ruleOptions);
                    _logger.LogInformation("#cheops #worker Created subscription for client {ClientId}", _clientId);
                }

                // One concurrent call keeps requests in order. With auto-completion off, only the
                // explicit CompleteMessageAsync calls settle a message.
                _processor = client.CreateProcessor(RequestTopic, _clientId, new ServiceBusProcessorOptions
                {
                    MaxConcurrentCalls = 1,
                    AutoCompleteMessages = false
                });

                _responseSender = client.CreateSender(ResponseTopic);

                _processor.ProcessMessageAsync += ProcessMessageAsync;
                _processor.ProcessErrorAsync += ExceptionReceivedHandler;

                await _processor.StartProcessingAsync();
                // An infinite delay keeps this method alive until the token is cancelled.
                // Cancellation throws, and the catch below sees the token cancelled and does not
                // exit.
                await Task.Delay(-1, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "#cheops #worker Error when starting the listener for {ClientId}", _clientId);
                // Like the Worker loop, a listener that fails to start ends the process with code 1,
                // instead of leaving the service running without it.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Routes a request by its RequestType property. A request with no RequestType is completed
        /// without any reply.
        /// </summary>
        private async Task ProcessMessageAsync(ProcessMessageEventArgs args)
        {
            var message = args.Message;
            // A message for another client is left unsettled here. Its lock expires and it becomes
            // receivable again.
            if (IsMessageForClient(message))
            {
                if (message.ApplicationProperties.TryGetValue("RequestType", out var requestType))
                {
                    _logger.LogDebug("#cheops #worker Received message of type: {RequestType}, client {ClientId}", requestType, _clientId);
                    // An empty default means the two sync requests still get a reply, with an
                    // empty body, as an acknowledgement. Only GetAvailableProjects fills the body.
                    var responseBody = new byte[] {};
                    if ((string)requestType == MessageType.GetAvailableProjects)
                    {
                        responseBody = await _orchestratorService.GetAvailableProjects();
                    }

                    if ((string)requestType == MessageType.SyncProjectCosts)
                    {
                        await _orchestratorService.SyncProjectCosts(message);
                    }

                    if ((string)requestType == MessageType.SyncRiskOpportunities)
                    {
                        await _orchestratorService.SyncRiskOpportunities(message);
                    }

                    // TriggerUpdate is completed before the update check runs, and it gets no
                    // reply. If the check throws, the message is already settled and will not be
                    // redelivered.
                    if ((string)requestType == MessageType.TriggerUpdate)
                    {
                        await args.CompleteMessageAsync(message);
                        await _orchestratorService.TriggerUpdateCheck();
                        return;
                    }

                    // If an orchestrator call throws before this point, no reply is sent and the
                    // message is not completed. The exception goes to ExceptionReceivedHandler.
                    await RespondToMessage(message, responseBody);
                }
                await args.CompleteMessageAsync(message);
            }
            else
            {
                await Task.Delay(0); //not for this client - leave it and "ping pong" it back for another client
            }

        }

        /// <summary>
        /// Sends the reply with the request's CorrelationId as both CorrelationId and SessionId, so
        /// the requester can receive the reply on that session. A reply not read within 20 seconds
        /// expires.
        /// </summary>
        private async Task RespondToMessage(ServiceBusReceivedMessage message, byte[] body)
        {
            var responseMessage = new ServiceBusMessage(body)
            {
                CorrelationId = message.CorrelationId,
                SessionId = message.CorrelationId,
                TimeToLive = TimeSpan.FromSeconds(20)
            };
            await _responseSender.SendMessageAsync(responseMessage);
        }

        /// <summary>
        /// Returns false when the message carries no ClientId property, so such messages are never
        /// processed.
        /// </summary>
        private bool IsMessageForClient(ServiceBusReceivedMessage message)
        {
            if (message.ApplicationProperties.TryGetValue("ClientId", out var msgClientId))
            {
                return (string)msgClientId == _clientId;
            }
            return false;
        }
        /// <summary>
        /// Only logs the error. The processor keeps running after it.
        /// </summary>
        private Task ExceptionReceivedHandler(ProcessErrorEventArgs args)
        {
            _logger.LogError(args.Exception, "#cheops #worker Message handler encountered an exception for client {ClientId}", _clientId);
            return Task.CompletedTask;
        }

        public async Task StopListeningAsync()
        {
            _logger.LogInformation("#cheops #worker Queue listener stopping for client {ClientId}", _clientId);
            // The processor is missing while StartListeningAsync has not yet created it.
            if (_processor != null)
            {
                await _processor.StopProcessingAsync();
            }
        }
    }
}
