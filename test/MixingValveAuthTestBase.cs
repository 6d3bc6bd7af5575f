/*
 * Builds the test ABP application on the real application and EF Core modules. It replaces the
 * distributed event bus with one that records events, and the permission checker with one that
 * refuses only the names in a set. Each test gets its own SQLite file, which is created on
 * initialization and deleted on disposal. Each service property resolves from a new scope. The
 * helpers create clients, doors and cards with predictable names and order numbers.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Xunit;
using Zalvotia.Ics.MixingValveAuth.Datas;
using Zalvotia.Ics.MixingValveAuth.Datas.Ctos;
using Zalvotia.Ics.MixingValveAuth.EntityFrameworkCore;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Records;

namespace Zalvotia.Ics.MixingValveAuth.Tests;

[DependsOn(typeof(MixingValveAuthApplicationModule), typeof(MixingValveAuthEntityFrameworkCoreModule))]
public class MixingValveAuthTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Replace swaps the registrations, so the singletons resolved later can be cast to these
        // types to read Published and Denied.
        context.Services.Replace(ServiceDescriptor.Singleton<IDistributedEventBus, RecordingEventBus>());
        context.Services.Replace(ServiceDescriptor.Singleton<IPermissionChecker, DenyingPermissionChecker>());
    }
}

public class DenyingPermissionChecker : IPermissionChecker
{
    /// <summary>
    /// The set is empty by default, so every permission is granted until a test adds a name.
    /// </summary>
    public HashSet<string> Denied { get; } = [];

    public Task<bool> IsGrantedAsync(string name)
    {
        // The checker refuses only the names in Denied; any name not in the set is granted.
        return Task.FromResult(!Denied.Contains(name));
    }
}

public class RecordingEventBus : IDistributedEventBus
{
    public List<object> Published { get; } = [];

    public Task PublishAsync<TEvent>(TEvent eventData, bool useOutbox = true) where TEvent : class
    {
        // The event is only added to the list; nothing reaches a broker, so tests read the events
        // from Published.
        Published.Add(eventData);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Each test runs the module as the start joins it, on a database of its own; every call is made
/// on a service resolved in a new scope, as the host makes it.
/// </summary>
public abstract class MixingValveAuthTestBase : IAsyncLifetime
{
    /// <summary>
    /// A new GUID in the file name gives each test instance its own database in the temp folder.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"mva-test-{Guid.NewGuid():N}.db");

    protected IAbpApplicationWithInternalServiceProvider Application { get; private set; } = null!;

    /// <summary>
    /// The tenant service is resolved from the root provider. It keeps its value in an AsyncLocal,
    /// so a Change made by a test also applies to the service calls made in the same flow.
    /// </summary>
    protected ICurrentTenant CurrentTenant => Application.ServiceProvider.GetRequiredService<ICurrentTenant>();

    protected HashSet<string> Denied => ((DenyingPermissionChecker)Application.ServiceProvider.GetRequiredService<IPermissionChecker>()).Denied;

    protected List<object> Published => ((RecordingEventBus)Application.ServiceProvider.GetRequiredService<IDistributedEventBus>()).Published;

    public async Task InitializeAsync()
    {
        // The in-memory configuration replaces the app configuration: the default connection
        // string points at this test's file, and telemetry is switched off.
        Application = await AbpApplicationFactory.CreateAsync<MixingValveAuthTestModule>(options =>
            options.Services.ReplaceConfiguration(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:Default"] = $"Data Source={_database}",
                ["Abp:Telemetry:IsEnabled"] = "false",
            }).Build()));
        await Application.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Application.ShutdownAsync();
        Application.Dispose();
        // Pooled SQLite connections can keep the file open; clearing the pools first lets
        // File.Delete remove it.
        SqliteConnection.ClearAllPools();
        File.Delete(_database);
    }

    /// <summary>
    /// Each read creates a new scope, so every call gets its own scoped services, such as a fresh
    /// DbContext with nothing tracked from earlier calls.
    /// </summary>
    protected T Service<T>() where T : notnull => Application.ServiceProvider.CreateScope().ServiceProvider.GetRequiredService<T>();

    protected MixingValveAuthClientAppService Clients => Service<MixingValveAuthClientAppService>();

    protected MixingValveAuthClientDoorAppService Doors => Service<MixingValveAuthClientDoorAppService>();

    protected MixingValveAuthClientCardAppService Cards => Service<MixingValveAuthClientCardAppService>();

    protected MixingValveAuthRecordAppService Records => Service<MixingValveAuthRecordAppService>();

    protected MixingValveAuthDataAppService Data => Service<MixingValveAuthDataAppService>();

    protected MixingValveAuthCacheManager CacheManager => Service<MixingValveAuthCacheManager>();

    /// <summary>
    /// For changes made behind the services' back (bulk updates raise no entity events).
    /// </summary>
    protected MixingValveAuthDbContext Db => Service<MixingValveAuthDbContext>();

    protected Task<MixingValveAuthClientDto> CreateClientAsync(string code)
    {
        return Clients.CreateAsync(new CreateUpdateMixingValveAuthClientDto { Code = code, Name = "Valve " + code });
    }

    protected async Task<MixingValveAuthClientDoorDto> CreateDoorAsync(Guid clientId, byte num, bool online = false)
    {
        // OrderNum is 10 minus the door number, which reverses the number order: door 1 gets 9 and
        // door 2 gets 8.
        var door = await Doors.CreateAsync(new CreateMixingValveAuthClientDoorDto
            { ClientId = clientId, Num = num, Name = "Door " + num, OrderNum = 10 - num });
        if (online)
        {
            // The online flag is set through the data service's door state, not on the door
            // entity, because commands check that live state.
            await Data.SetDoorStateAsync(door.Id, new MixingValueAuthDoorCurrentCto { IsOnline = true });
        }
        return door;
    }

    protected Task<MixingValveAuthClientCardDto> CreateCardAsync(Guid doorId, string code)
    {
        return Cards.CreateAsync(new CreateMixingValveAuthClientCardDto { DoorId = doorId, Code = code, Name = "Card " + code });
    }
}
