// The start: runs the module in ABP's own host and does the web host's part. Each input line is one
// call: the service's class name, the method name and the arguments as a JSON object by parameter
// name; "$last.<Member>" stands for that member of the previous result. Each call runs in a scope
// of its own and prints its result as JSON, or the exception's type, code and message.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Modularity;
using Zalvotia.Ics.MixingValveAuth;
using Zalvotia.Ics.MixingValveAuth.EntityFrameworkCore;

var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
using var application = await AbpApplicationFactory.CreateAsync<MixingValveAuthExampleModule>(options =>
{
    options.Configuration.BasePath = AppContext.BaseDirectory;
    options.Services.AddLogging(logging => logging
        .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace)
        .AddFilter("Microsoft", LogLevel.Warning));
});
await application.InitializeAsync();

var serviceTypes = typeof(MixingValveAuthApplicationModule).Assembly.GetTypes();
JsonElement last = default;
while (Console.ReadLine() is { } line)
{
    if (line.IsNullOrWhiteSpace())
    {
        continue;
    }
    using var scope = application.ServiceProvider.CreateScope();
    try
    {
        line = Regex.Replace(line, @"\$last\.(\w+)", match => last.GetProperty(match.Groups[1].Value).ToString());
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var arguments = JsonDocument.Parse(parts.Length > 2 ? parts[2] : "{}").RootElement;
        var type = serviceTypes.Single(t => t.Name == parts[0]);
        var method = type.GetMethods().Single(m => m.Name == parts[1]
            && m.GetParameters().All(p => p.IsOptional || arguments.TryGetProperty(p.Name!, out _)));
        var values = method.GetParameters()
            .Select(p => arguments.TryGetProperty(p.Name!, out var value) ? value.Deserialize(p.ParameterType, json) : p.DefaultValue)
            .ToArray();
        var task = (Task)method.Invoke(scope.ServiceProvider.GetRequiredService(type), values)!;
        await task;
        var result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        var output = JsonSerializer.Serialize(result, json);
        last = JsonDocument.Parse(output).RootElement;
        Console.WriteLine(output);
    }
    catch (Exception exception)
    {
        var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
        Console.WriteLine($"{error.GetType().Name} {(error as IHasErrorCode)?.Code} {error.Message}");
    }
}
await application.ShutdownAsync();

[DependsOn(typeof(MixingValveAuthApplicationModule), typeof(MixingValveAuthEntityFrameworkCoreModule))]
public class MixingValveAuthExampleModule : AbpModule;
