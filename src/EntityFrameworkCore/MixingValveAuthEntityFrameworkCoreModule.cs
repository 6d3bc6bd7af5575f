/*
 * Registers the context on SQLite when services are configured and, at application start, creates
 * the schema when the database has none.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Zalvotia.Ics.MixingValveAuth.EntityFrameworkCore;

/// <summary>
/// Stores the module's data in SQLite; the connection string is the setting ConnectionStrings:Default.
/// </summary>
[DependsOn(typeof(MixingValveAuthDomainModule))]
public class MixingValveAuthEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
        context.Services.AddDbContext<MixingValveAuthDbContext>(options => options.UseSqlite(connectionString));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        // The context is a scoped service, so it is taken from a scope made here and disposed with
        // it.
        using var scope = context.ServiceProvider.CreateScope();
        // EnsureCreated never alters an existing schema, so a model change does not reach a
        // database that already has tables.
        scope.ServiceProvider.GetRequiredService<MixingValveAuthDbContext>().Database.EnsureCreated();
    }
}
