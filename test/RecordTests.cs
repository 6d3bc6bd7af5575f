/*
 * Integration tests for door authorisation records and the data service behind swipes and
 * heartbeats. Most tests start from SwipeAsync, which builds client D1 with door 1 and card C1,
 * authorises that swipe and returns the one record it writes. Tests then drive Data with
 * heartbeats and cache writes and read the results back through Records and the per-device current
 * cache. Several tests create data inside a changed tenant and call Data from the host scope,
 * checking that device lookups cross tenants while record listings stay in the tenant.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Xunit;
using Zalvotia.Ics.MixingValveAuth.Enums;
using Zalvotia.Ics.MixingValveAuth.Infos.Dtos;
using Zalvotia.Ics.MixingValveAuth.Records.Dtos;

namespace Zalvotia.Ics.MixingValveAuth.Tests;

public class RecordTests : MixingValveAuthTestBase
{
    /// <summary>
    /// Assert.Single makes the helper fail unless the authorised swipe wrote exactly one record, so
    /// callers can rely on the returned record being the only one.
    /// </summary>
    private async Task<MixingValveAuthRecordDto> SwipeAsync()
    {
        await CreateCardAsync((await CreateDoorAsync((await CreateClientAsync("D1")).Id, 1)).Id, "C1");
        Assert.True(await Data.AuthAsync("D1", "C1"));
        return Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).Items);
    }

    [Fact]
    public async Task Records_are_read_and_listed_by_door_card_type_and_a_half_open_time_range()
    {
        var swipe = await SwipeAsync();
        // The second door is created online on the existing client so that an Open command yields
        // a Remote record beside the swipe record.
        var remoteDoor = await CreateDoorAsync((await Data.GetClientAsync("D1")).Id, 2, online: true);
        await Doors.CommandAsync(remoteDoor.Id, MixingValueAuthCommand.Open);
        var remote = Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput { RecordType = MixingValueAuthRecordType.Remote })).Items);
        Assert.Equal("C1", (await Records.GetAsync(swipe.Id)).CardNo);
        Assert.Equal(swipe.Id, Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput { DoorId = swipe.DoorId })).Items).Id);
        Assert.Equal(swipe.Id, Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput { CardId = swipe.CardId })).Items).Id);
        // The range starts at the swipe time and ends at the remote time, yet only the swipe comes
        // back, so StartTime is inclusive and EndTime exclusive.
        var range = new MixingValveAuthRecordGetListInput { StartTime = swipe.CreationTime, EndTime = remote.CreationTime };
        Assert.Equal(swipe.Id, Assert.Single((await Records.GetListAsync(range)).Items).Id);
    }

    [Fact]
    public async Task A_swipe_is_allowed_only_for_a_card_on_the_devices_doors_and_recorded_in_its_tenant()
    {
        var tenant = Guid.NewGuid();
        using (CurrentTenant.Change(tenant))
        {
            await CreateCardAsync((await CreateDoorAsync((await CreateClientAsync("D1")).Id, 1)).Id, "C1");
            await CreateCardAsync((await CreateDoorAsync((await CreateClientAsync("D2")).Id, 1)).Id, "C2");
        }
        // Data is called outside the tenant here, so device lookup by code must reach the tenant's
        // client; C2 is refused because its door belongs to D2.
        Assert.True(await Data.AuthAsync("D1", "C1"));
        Assert.False(await Data.AuthAsync("D1", "C2"));
        // An unknown device code throws rather than returning false, and the message ends with
        // that code.
        Assert.Equal("设备号不存在：D9", (await Assert.ThrowsAsync<UserFriendlyException>(() => Data.AuthAsync("D9", "C1"))).Message);
        // The record written by the host-scope call lands in the client's tenant, so the host sees
        // none.
        Assert.Equal(0, (await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).TotalCount);
        using (CurrentTenant.Change(tenant))
        {
            var record = Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).Items);
            Assert.Equal(record.Id, (await Data.GetCurrentCacheAsync("D1"))!.CurrentRecord!.Id);
        }
    }

    [Fact]
    public async Task A_heartbeat_marks_the_current_record_opened_then_closed()
    {
        await SwipeAsync();
        // The heartbeat returns the client's Version.
        Assert.Equal((await Data.GetClientAsync("D1")).Version, await Data.BeatHeartAsync("D1", MixingValueAuthDoorState.Opened, 0));
        // ExecuteUpdateAsync writes straight to the database, moving every record's OpenTime back
        // 100 seconds so the close yields a measurable duration.
        await Db.Records.ExecuteUpdateAsync(s => s.SetProperty(r => r.OpenTime, r => r.OpenTime!.Value.AddSeconds(-100)));
        await Data.BeatHeartAsync("D1", MixingValueAuthDoorState.Closed, 0);
        var record = Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).Items);
        Assert.True(record.IsOpened && record.IsClosed && record.ClosedTime > record.OpenTime);
        // The upper bound of 110 leaves 10 seconds for the test itself to run after the 100-second
        // shift.
        Assert.InRange(record.OpenSeconds, 100, 110);
        var state = (await Data.GetCurrentCacheAsync("D1"))!;
        Assert.Equal(MixingValueAuthDoorState.Closed, state.DoorState);
        Assert.True(state.CurrentRecord!.IsClosed);
    }

    [Fact]
    public async Task A_heartbeat_ignores_opened_for_a_record_older_than_30_seconds()
    {
        await SwipeAsync();
        var state = (await Data.GetCurrentCacheAsync("D1"))!;
        // 31 seconds puts the cached record just past the 30-second window, so the Opened
        // heartbeat must leave IsOpened false.
        state.CurrentRecord!.CreationTime = DateTime.Now.AddSeconds(-31);
        await Data.SetCurrentCacheAsync("D1", state);
        await Data.BeatHeartAsync("D1", MixingValueAuthDoorState.Opened, 0);
        Assert.False(Assert.Single((await Records.GetListAsync(new MixingValveAuthRecordGetListInput())).Items).IsOpened);
    }

    [Fact]
    public async Task The_data_service_keeps_states_and_finds_clients_of_any_tenant()
    {
        var tenant = Guid.NewGuid();
        MixingValveAuthClientDto client;
        using (CurrentTenant.Change(tenant))
        {
            client = await CreateClientAsync("D1");
        }
        await Data.SetClientStateAsync("D1", new() { DoorState = MixingValueAuthDoorState.Closed });
        // State set through SetClientStateAsync is read back through GetCurrentCacheAsync, and the
        // reverse follows, so both pairs share one store per device code.
        Assert.Equal(MixingValueAuthDoorState.Closed, (await Data.GetCurrentCacheAsync("D1"))!.DoorState);
        await Data.SetCurrentCacheAsync("D1", new() { BeatHeartTime = DateTime.MinValue.AddDays(1) });
        Assert.Equal(DateTime.MinValue.AddDays(1), (await Data.GetClientStateAsync("D1")).BeatHeartTime);
        await Data.SetDoorStateAsync(client.Id, new() { IsOnline = true });
        Assert.True((await Data.GetDoorStateAsync(client.Id)).IsOnline);
        await Data.GetClientEntityAsync("D1");
        // The second call must still return the same Id and tenant as the first.
        var cached = await Data.GetClientEntityAsync("D1");
        Assert.Equal((client.Id, tenant), (cached.Id, cached.TenantId));
        Assert.Equal(client.Id, (await Data.GetClientAsync("D1")).Id);
        Assert.Equal("D1", (await Data.GetClientAsync(client.Id)).Code);
        // Lookup by an unknown code throws UserFriendlyException, as AuthAsync does.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Data.GetClientAsync("D9"));
    }
}
