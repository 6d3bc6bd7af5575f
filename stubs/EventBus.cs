// Stand-in for the unserved ABP package Volo.Abp.EventBus. Local handlers get the entity events
// that AbpDbContext raises on save. The broker and the device gateway that consume distributed
// events are another program and are not rebuilt: the distributed bus only logs what is published.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool useOutbox = true) where TEvent : class;
    }

    public class LoggingDistributedEventBus(ILogger<LoggingDistributedEventBus> logger) : IDistributedEventBus, ISingletonDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData, bool useOutbox = true) where TEvent : class
        {
            logger.LogInformation("Published {EventType} {EventData}", typeof(TEvent).FullName, JsonSerializer.Serialize(eventData));
            return Task.CompletedTask;
        }
    }
}
