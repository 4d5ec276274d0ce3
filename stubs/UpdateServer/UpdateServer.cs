// Stand-in for the update server that the app asks when Settings opens (UpdateService), for local
// runs and tests. It knows one release, given by its arguments, and answers
//   GET /api/updates/latest?installedVersion=1.0.0.0
// with {"latestVersion":"2.0.0","installedVersionIncompatible":true|false}, the installed version
// being incompatible when it is older than --minimum-version.
//   dotnet run --project stubs/UpdateServer -- --port 5082 --latest-version 2.0.0 --minimum-version 1.5.0
// The app's setting UpdateCheck:Endpoint (appsettings.json) points at
// http://127.0.0.1:5082/api/updates/latest. It listens on 127.0.0.1 only.
using System.Net;

namespace UpdateServerStub;

public static class UpdateServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("port", 5082);
        var latest = Version.Parse(builder.Configuration["latest-version"]
            ?? throw new InvalidOperationException("Pass --latest-version <version>."));
        var minimum = Version.Parse(builder.Configuration["minimum-version"]
            ?? throw new InvalidOperationException("Pass --minimum-version <version>."));

        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();

        app.MapGet("/api/updates/latest", (string installedVersion) =>
            Results.Ok(new { latestVersion = latest.ToString(), installedVersionIncompatible = Version.Parse(installedVersion) < minimum }));

        return app;
    }
}
