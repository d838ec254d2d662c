// Stand-in for a message broker transport of CAP (RabbitMQ, Kafka…): an in-process broker that hands
// each sent message to every consumer group subscribed to its topic, and keeps a message sent to a topic
// that nobody has subscribed to yet until a group subscribes.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Services.CAP
{
    public class InProcessBroker : ICapOptionsExtension, ITransport, IConsumerClientFactory
    {
        private readonly Dictionary<string, List<ConsumerClient>> _subscribers = new();
        private readonly Dictionary<string, List<TransportMessage>> _waiting = new();

        public BrokerAddress BrokerAddress => new("InProcess", null);

        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService("InProcess"));
            services.AddSingleton<ITransport>(this);
            services.AddSingleton<IConsumerClientFactory>(this);
        }

        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
        {
            return Task.FromResult<IConsumerClient>(new ConsumerClient(this, groupName));
        }

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            lock (_subscribers)
            {
                var name = message.GetName();
                if (_subscribers.TryGetValue(name, out var clients))
                {
                    clients.ForEach(client => client.Deliver(message));
                }
                else
                {
                    _waiting.TryAdd(name, new List<TransportMessage>());
                    _waiting[name].Add(message);
                }
            }

            return Task.FromResult(OperateResult.Success);
        }

        private void Subscribe(ConsumerClient client, IEnumerable<string> topics)
        {
            lock (_subscribers)
            {
                foreach (var topic in topics)
                {
                    _subscribers.TryAdd(topic, new List<ConsumerClient>());
                    _subscribers[topic].Add(client);
                    if (_waiting.Remove(topic, out var messages))
                    {
                        messages.ForEach(client.Deliver);
                    }
                }
            }
        }

        private class ConsumerClient : IConsumerClient
        {
            private readonly InProcessBroker _broker;
            private readonly string _groupName;
            private readonly Channel<TransportMessage> _messages = Channel.CreateUnbounded<TransportMessage>();

            public ConsumerClient(InProcessBroker broker, string groupName)
            {
                _broker = broker;
                _groupName = groupName;
            }

            public BrokerAddress BrokerAddress => _broker.BrokerAddress;
            public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }
            public Action<LogMessageEventArgs> OnLogCallback { get; set; }

            public void Deliver(TransportMessage message)
            {
                var headers = new Dictionary<string, string>(message.Headers) { [Headers.Group] = _groupName };
                _messages.Writer.TryWrite(new TransportMessage(headers, message.Body));
            }

            public Task SubscribeAsync(IEnumerable<string> topics)
            {
                _broker.Subscribe(this, topics);
                return Task.CompletedTask;
            }

            public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
            {
                await foreach (var message in _messages.Reader.ReadAllAsync(cancellationToken))
                {
                    await OnMessageCallback(message, null);
                }
            }

            /// <summary>
            /// Commit and reject do nothing here, so a message is never acknowledged or handed back
            /// for redelivery. CAP's RabbitMQ transport, by contrast, acknowledges the message on
            /// commit and rejects it with requeue on reject.
            /// </summary>
            public Task CommitAsync(object sender) => Task.CompletedTask;

            public Task RejectAsync(object sender) => Task.CompletedTask;

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
