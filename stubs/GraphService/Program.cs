/*
 * Stands in for the remote graph service: starts it, `dotnet run --project stubs/GraphService`.
 * Settings come from the command line (--Urls=..., --AppKey=...) or GRAPHSERVICE_* variables;
 * the defaults are the ones example/ connects with.
 */
namespace GraphService;

internal static class Program
{
    private static void Main(string[] args)
    {
        var settings = new ConfigurationBuilder().AddEnvironmentVariables("GRAPHSERVICE_").AddCommandLine(args).Build();
        GraphServiceApp.Build(
            settings["Urls"] ?? "http://127.0.0.1:8082",
            settings["AppKey"] ?? "example-app-key",
            settings["Secret"] ?? "ZXhhbXBsZS1zZWNyZXQtZm9yLXRoZS1zdGFuZC1pbnM=",
            settings["SingleKey"] ?? "example-single-key",
            settings["InstanceIds"] ?? "").Run();
    }
}
