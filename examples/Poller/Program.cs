// Example: one robot that GETs a URL through a SiteProvider a given number of times and keeps
// the results in its own debug log.
using Microsoft.Extensions.DependencyInjection;
using templates;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project examples/Poller -- URL [cycles]");
    return 2;
}
var cycles = args.Length > 1 ? int.Parse(args[1]) : 3;
var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

var robots = new Robots();
robots.OnLog += (context, message) => Console.WriteLine($"log {context}: {message}");
var poller = new Robot { Name = "poller" };
var site = new UrlSite(args[0], factory, poller);
var connect = new Connect();
var done = 0;
poller.Loop = robot =>
{
    var r = site.Get(connect).Result;
    robot.Debug(r.Success ? $"{r.Code} {r.Value.Length} bytes" : $"failed {r}");
    done++;
};
robots.Add(poller);

robots.Start();
while (done < cycles)
    Thread.Sleep(50);
robots.Dispose();

foreach (var info in robots.List)
    Console.WriteLine($"robot {info.ID} {info.Group}/{info.Name} alive={info.Alive} {info.Stats}");
foreach (var line in poller.Lines)
    Console.WriteLine($"{line.Stamp:HH:mm:ss.fff} step {line.Step} {line.Text}");
return 0;

/// <summary>
/// Opens a GET of the settings' Url on a Connect.
/// </summary>
class UrlSite : SiteProvider
{
    public UrlSite(string url, IHttpClientFactory factory, IStepDebugger debugger)
        : base(new ProviderConnectSettings { Url = url }, factory, debugger) { }

    public Task<Result<string>> Get(Connect connect) => getAsync(connect, "");
}
