using System;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;

namespace Sign.Services
{
    /// <summary>
    /// Receives the messages of a customer's topic on the bus that the type names.
    /// </summary>
    public class BusProvider
    {
        readonly ServiceBusClient client;
        readonly string topic;

        public BusProvider(BusType busType, int customerId, string connectionString)
        {
            topic = busType.ToString().ToLower() + customerId;
            client = new ServiceBusClient(connectionString);
        }

        /// <summary>
        /// Starts a processor on the subscription; the handlers complete the messages themselves.
        /// </summary>
        public void Submit(string subscription, Func<ProcessMessageEventArgs, Task> messageHandler, Func<ProcessErrorEventArgs, Task> errorHandler)
        {
            LoggingService.Log("BusProvider.Submit: " + topic + "/" + subscription);
            var processor = client.CreateProcessor(topic, subscription, new ServiceBusProcessorOptions { AutoCompleteMessages = false });
            processor.ProcessMessageAsync += messageHandler;
            processor.ProcessErrorAsync += errorHandler;
            processor.StartProcessingAsync().GetAwaiter().GetResult();
        }
    }
}
