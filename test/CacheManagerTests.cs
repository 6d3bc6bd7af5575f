/*
 * Tests the cache manager through services taken from the test base. Clients and doors created
 * under a tenant are read back with no tenant set. Client and door states make a round trip
 * through their setters and getters. Cached lookups, including a lookup that found nothing, keep
 * their value after bulk database updates until the matching remove call drops them.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Tests;

public class CacheManagerTests : MixingValveAuthTestBase
{
    [Fact]
    public async Task Serves_clients_and_doors_of_any_tenant_and_their_states()
    {
        MixingValveAuthClientDto client;
        MixingValveAuthClientDoorDto door;
        // Change restores the previous tenant when it is disposed, so the reads after this block
        // run with no tenant set.
        using (CurrentTenant.Change(Guid.NewGuid()))
        {
            client = await CreateClientAsync("D1");
            door = await CreateDoorAsync(client.Id, 1);
        }
        Assert.Equal(client.Id, (await CacheManager.GetClientAsync("D1"))!.Id);
        Assert.Equal(door.Id, (await CacheManager.GetClientDoorAsync(client.Id, 1))!.Id);
        Assert.Null(await CacheManager.GetClientDoorAsync(client.Id, 2));
        // A client with no stored state still gives a state object, with DateTime.MinValue as its
        // heartbeat time rather than null.
        Assert.Equal(DateTime.MinValue, (await CacheManager.GetClientStateAsync("D1")).BeatHeartTime);
        await CacheManager.SetClientStateAsync("D1", new() { DoorState = MixingValueAuthDoorState.Closed });
        Assert.Equal(MixingValueAuthDoorState.Closed, (await CacheManager.GetClientStateAsync("D1")).DoorState);
        await CacheManager.SetDoorStateAsync(door.Id, new() { IsOnline = true });
        Assert.True((await CacheManager.GetDoorStateAsync(door.Id)).IsOnline);
    }

    [Fact]
    public async Task A_missing_client_and_a_cached_door_stay_until_removed()
    {
        var client = await CreateClientAsync("D8");
        await CreateDoorAsync(client.Id, 1);
        // This lookup finds nothing, and that result is kept: after D8 is renamed to D9 in the
        // database, the next lookup still gives null.
        Assert.Null(await CacheManager.GetClientEntityAsync("D9"));
        Assert.Equal("Door 1", (await CacheManager.GetClientDoorAsync(client.Id, 1))!.Name);
        // ExecuteUpdateAsync bypasses the change tracker, so the SaveChangesAsync path that raises
        // entity events never runs and no cache entry is dropped.
        await Db.Clients.ExecuteUpdateAsync(s => s.SetProperty(c => c.Code, "D9"));
        await Db.ClientDoors.ExecuteUpdateAsync(s => s.SetProperty(d => d.Name, "Renamed"));
        Assert.Null(await CacheManager.GetClientEntityAsync("D9"));
        Assert.Equal("Door 1", (await CacheManager.GetClientDoorAsync(client.Id, 1))!.Name);

        await CacheManager.RemoveClientAsync("D9");
        // The door entry is removed once by its number as a string and once as a byte further
        // down; the read after each call shows the database value.
        await CacheManager.RemoveClientDoorAsync(client.Id, "1");
        Assert.Equal(client.Id, (await CacheManager.GetClientEntityAsync("D9"))!.Id);
        Assert.Equal("Renamed", (await CacheManager.GetClientDoorAsync(client.Id, 1))!.Name);
        await Db.ClientDoors.ExecuteUpdateAsync(s => s.SetProperty(d => d.Name, "Door 1"));
        await CacheManager.RemoveClientDoorAsync(client.Id, (byte)1);
        Assert.Equal("Door 1", (await CacheManager.GetClientDoorAsync(client.Id, 1))!.Name);
    }
}
