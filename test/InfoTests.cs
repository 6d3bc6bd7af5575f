/*
 * Drives the client, door, card, record and data app services end to end against the test module.
 * It checks CRUD and list filters, tenant isolation, live client and door state, command
 * publishing and the records that commands leave, and the client version that card changes raise.
 * Published events are read from the recording bus, and permissions are denied through the Denied
 * set of the test base.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Xunit;
using Zalvotia.Ics.MixingValveAuth.Datas.Etos;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Records.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Tests;

public class InfoTests : MixingValveAuthTestBase
{
    [Fact]
    public async Task Clients_are_created_read_listed_updated_and_deleted()
    {
        var client = await CreateClientAsync("D1");
        await CreateClientAsync("X2");
        Assert.Equal("D1", (await Clients.GetAsync(client.Id)).Code);
        // The filter also matches names: "D" hits only "Valve D1", while "alve" hits both "Valve
        // D1" and "Valve X2", so the count below is 2.
        Assert.Equal(client.Id, Assert.Single((await Clients.GetListAsync(new MixingValveAuthClientGetListInput { Filter = "D" })).Items).Id);
        Assert.Equal(2, (await Clients.GetListAsync(new MixingValveAuthClientGetListInput { Filter = "alve" })).TotalCount);
        await Clients.UpdateAsync(client.Id, new CreateUpdateMixingValveAuthClientDto { Code = "D1", Name = "Renamed" });
        Assert.Equal("Renamed", (await Clients.GetAsync(client.Id)).Name);
        await CreateCardAsync((await CreateDoorAsync(client.Id, 1)).Id, "C1");
        // The client is deleted even though it still has a door and a card under it.
        await Clients.DeleteAsync(client.Id);
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Clients.GetAsync(client.Id));
    }

    [Fact]
    public async Task A_client_code_is_unique_across_tenants_and_a_change_drops_the_cached_client()
    {
        var tenant = Guid.NewGuid();
        MixingValveAuthClientDto client;
        using (CurrentTenant.Change(tenant))
        {
            client = await CreateClientAsync("D1");
        }
        using (CurrentTenant.Change(Guid.NewGuid()))
        {
            // The second tenant cannot see the first tenant's client, as the empty list below
            // shows, yet it still cannot reuse the code D1: the uniqueness check spans tenants and
            // fails with Ics.Mva:10002.
            Assert.Equal("Ics.Mva:10002", (await Assert.ThrowsAsync<UserFriendlyException>(() => CreateClientAsync("D1"))).Code);
            Assert.Equal(0, (await Clients.GetListAsync(new MixingValveAuthClientGetListInput())).TotalCount);
        }
        // This read runs with no tenant and fills the cache with the old name. The next read gives
        // "Renamed", so an update through the service drops the cached client.
        Assert.Equal("Valve D1", (await CacheManager.GetClientEntityAsync("D1"))!.Name);
        using (CurrentTenant.Change(tenant))
        {
            await Clients.UpdateAsync(client.Id, new CreateUpdateMixingValveAuthClientDto { Code = "D1", Name = "Renamed" });
        }
        Assert.Equal("Renamed", (await CacheManager.GetClientEntityAsync("D1"))!.Name);
    }

    [Fact]
    public async Task Clients_are_listed_with_their_live_state()
    {
        var silent = await CreateClientAsync("D1");
        var heard = await CreateClientAsync("D2");
        // Only D2 sends a heartbeat, so only D2 has a stored state.
        await Data.BeatHeartAsync("D2", MixingValueAuthDoorState.Closed, 0);
        var all = (await Clients.GetAllAsync()).Items;
        // A client that has sent no heartbeat still gets a Current state, with the heartbeat time
        // left at DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, all.Single(c => c.Id == silent.Id).Current!.BeatHeartTime);
        Assert.Equal(MixingValueAuthDoorState.Closed, all.Single(c => c.Id == heard.Id).Current!.DoorState);
        // GetStateAsync returns the states keyed by client id.
        Assert.NotEqual(DateTime.MinValue, (await Clients.GetStateAsync())[heard.Id].BeatHeartTime);
    }

    [Fact]
    public async Task A_client_command_goes_to_each_of_its_doors()
    {
        var client = await CreateClientAsync("D1");
        // Both doors are marked online, because a command to an offline door fails.
        var doorIds = new[] { (await CreateDoorAsync(client.Id, 1, online: true)).Id, (await CreateDoorAsync(client.Id, 2, online: true)).Id };
        await Clients.CommandAsync(client.Id, MixingValueAuthCommand.Open);
        await Clients.CommandAsync(client.Id, MixingValueAuthCommand.Close);
        var commands = Published.Cast<MixingValueAuthCommandEto>().ToList();
        // Each command produces one event per door. The ids are compared sorted because the test
        // does not check the order of the doors.
        Assert.Equal(doorIds.Order(), commands.Where(e => e.Command == MixingValueAuthCommand.Open).Select(e => e.doorId).Order());
        Assert.Equal(doorIds.Order(), commands.Where(e => e.Command == MixingValueAuthCommand.Close).Select(e => e.doorId).Order());
        // There are two records, one for each door's open command; as the door test shows, close
        // commands are not recorded.
        Assert.Equal(2, (await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).TotalCount);

        var offline = await CreateClientAsync("D2");
        await CreateDoorAsync(offline.Id, 1);
        // The door of D2 was never set online, so the client command fails with Ics.Mva:10001.
        var error = await Assert.ThrowsAsync<BusinessException>(() => Clients.CommandAsync(offline.Id, MixingValueAuthCommand.Open));
        Assert.Equal("Ics.Mva:10001", error.Code);
    }

    [Fact]
    public async Task Doors_are_created_read_and_listed_with_client_and_state()
    {
        var client = await CreateClientAsync("D1");
        var first = await CreateDoorAsync(client.Id, 1, online: true);
        var second = await CreateDoorAsync(client.Id, 2);
        await CreateDoorAsync((await CreateClientAsync("D2")).Id, 3);
        Assert.Equal("Door 1", (await Doors.GetAsync(first.Id)).Name);
        var listed = (await Doors.GetListAsync(new MixingValveAuthClientDoorGetListInput { ClientId = client.Id })).Items;
        Assert.Equal(2, listed.Count);
        Assert.All(listed, d => Assert.Equal("D1", d.Client!.Code));
        Assert.True(listed.Single(d => d.Id == first.Id).Current!.IsOnline);
        // Door 3 belongs to client D2, yet Filter "2" still leaves only door 2, so the filter does
        // not match the client code.
        Assert.Equal(second.Id, Assert.Single((await Doors.GetListAsync(new MixingValveAuthClientDoorGetListInput { Name = "Door", Filter = "2" })).Items).Id);
        // CreateDoorAsync sets OrderNum to 10 minus the door number, so doors 3, 2 and 1 have 7, 8
        // and 9. GetAllAsync lists the doors of both clients in ascending order.
        Assert.Equal([7, 8, 9], (await Doors.GetAllAsync()).Items.Select(d => d.OrderNum));
        var states = await Doors.GetAllStateAsync();
        Assert.True(states[first.Id].IsOnline);
        Assert.Equal(DateTime.MinValue, states[second.Id].BeatHeartTime);
    }

    [Fact]
    public async Task A_door_command_needs_the_permission_and_an_online_door_and_only_open_is_recorded()
    {
        var door = await CreateDoorAsync((await CreateClientAsync("D1")).Id, 1);
        // The new door is offline, so the command fails with Ics.Mva:10001 and no event is
        // published.
        Assert.Equal("Ics.Mva:10001", (await Assert.ThrowsAsync<BusinessException>(() => Doors.CommandAsync(door.Id, MixingValueAuthCommand.Open))).Code);
        Assert.Empty(Published);

        await Data.SetDoorStateAsync(door.Id, new() { IsOnline = true });
        // The test checker refuses any permission in Denied, so the command throws
        // AbpAuthorizationException before anything is published.
        Denied.Add("MixingValveAuth.MixingValveAuthClientDoor.Command");
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => Doors.CommandAsync(door.Id, MixingValueAuthCommand.Open));
        Assert.Empty(Published);
        Denied.Clear();
        await Doors.CommandAsync(door.Id, MixingValueAuthCommand.Open);
        await Doors.CommandAsync(door.Id, MixingValueAuthCommand.Close);
        var commands = Published.Cast<MixingValueAuthCommandEto>();
        // Both commands are published in the order they were called, but only the open command
        // leaves a record.
        Assert.Equal([MixingValueAuthCommand.Open, MixingValueAuthCommand.Close], commands.Select(e => e.Command));
        Assert.All(commands, e => Assert.Equal(door.Id, e.doorId));
        var record = Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).Items);
        // The record carries the client's code "D1", not the card code or the door number.
        Assert.Equal((MixingValueAuthRecordType.Remote, "D1", door.Id), (record.RecordType, record.Code, record.DoorId));
    }

    [Fact]
    public async Task Cards_are_created_read_listed_updated_and_deleted()
    {
        var client = await CreateClientAsync("D1");
        var door = await CreateDoorAsync(client.Id, 1);
        var otherDoor = await CreateDoorAsync((await CreateClientAsync("D2")).Id, 1);
        var card = await CreateCardAsync(door.Id, "C1");
        await CreateCardAsync(door.Id, "C2");
        var otherCard = await CreateCardAsync(otherDoor.Id, "C1");
        Assert.Equal(door.Id, (await Cards.GetAsync(card.Id)).DoorId);
        // ClientId keeps D1's two cards and Code "1" leaves only C1; the C1 card on D2's door is
        // excluded by the client.
        Assert.Equal(card.Id, Assert.Single((await Cards.GetListAsync(new MixingValveAuthClientCardGetListInput { ClientId = client.Id, Code = "1" })).Items).Id);
        Assert.Equal(otherCard.Id, Assert.Single((await Cards.GetListAsync(new MixingValveAuthClientCardGetListInput { DoorId = otherDoor.Id, Filter = "C", Name = "Card" })).Items).Id);
        await Cards.UpdateAsync(card.Id, new UpdateMixingValveAuthClientCardDto { Code = "C9", Name = "Renamed" });
        Assert.Equal("C9", (await Cards.GetAsync(card.Id)).Code);
        await Cards.DeleteAsync(card.Id);
        // Three cards were created and one was deleted, so 2 are left.
        Assert.Equal(2, (await Cards.GetListAsync(new MixingValveAuthClientCardGetListInput())).TotalCount);
    }

    [Fact]
    public async Task A_card_change_raises_the_client_version_that_the_next_heartbeat_returns()
    {
        var client = await CreateClientAsync("D1");
        var door = await CreateDoorAsync(client.Id, 1);
        // The time is taken in Unix seconds before any card exists, to set a lower bound for the
        // version.
        var before = DateTimeOffset.Now.ToUnixTimeSeconds();
        // With no card change yet, the heartbeat returns version 0.
        Assert.Equal(0u, await Data.BeatHeartAsync("D1", MixingValueAuthDoorState.Closed, 0));
        var card = await CreateCardAsync(door.Id, "C1");
        var version = (await Clients.GetAsync(client.Id)).Version;
        // The version is the Unix time in seconds of the card change; a 60-second window allows
        // for a slow run.
        Assert.InRange(version, before, before + 60);
        Assert.Equal(version, await Data.BeatHeartAsync("D1", MixingValueAuthDoorState.Closed, 0));

        // A bulk reset to 0 raises no entity events, so a version back in range afterwards can
        // only come from the card deletion.
        await Db.Clients.ExecuteUpdateAsync(s => s.SetProperty(c => c.Version, 0u));
        await Cards.DeleteAsync(card.Id);
        Assert.InRange((await Clients.GetAsync(client.Id)).Version, before, before + 60);
    }
}
