/*
 * Maps the four entities to tables through DbSet properties that each return Set<T>() of the
 * context, and sets how deleting a door or a client reaches the rows that point at it.
 */
using System;
using Zalvotia.Ics.MixingValveAuth.Infos;
using Zalvotia.Ics.MixingValveAuth.Records;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Zalvotia.Ics.MixingValveAuth.EntityFrameworkCore;

public class MixingValveAuthDbContext(DbContextOptions<MixingValveAuthDbContext> options, IServiceProvider serviceProvider)
    : AbpDbContext<MixingValveAuthDbContext>(options, serviceProvider)
{
    public DbSet<MixingValveAuthClient> Clients => Set<MixingValveAuthClient>();

    public DbSet<MixingValveAuthClientDoor> ClientDoors => Set<MixingValveAuthClientDoor>();

    public DbSet<MixingValveAuthClientCard> ClientCards => Set<MixingValveAuthClientCard>();

    public DbSet<MixingValveAuthRecord> Records => Set<MixingValveAuthRecord>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Applies ABP's own configuration of the entities' audit and tenant members before the
        // relations below are added.
        base.OnModelCreating(builder);
        // Deleting a door leaves its cards without a door; deleting a client deletes its doors.
        builder.Entity<MixingValveAuthClientCard>().HasOne(x => x.Door).WithMany().OnDelete(DeleteBehavior.SetNull);
        // WithMany() names no collection in either relation, so a client holds no list of its
        // doors and a door no list of its cards.
        builder.Entity<MixingValveAuthClientDoor>().HasOne(x => x.Client).WithMany().OnDelete(DeleteBehavior.Cascade);
    }
}
