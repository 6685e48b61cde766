// Stand-in for the product's web API (https://firststrike.example/api/*.php and the files it serves): a local service on 127.0.0.1 with its own storage.
using Microsoft.Extensions.FileProviders;

namespace FirstStrike.Backend;

/// <summary>
/// Start: dotnet FirstStrikeBackend.dll --urls http://127.0.0.1:5080 --storage &lt;folder&gt;.
/// Without --storage the stored data goes to Storage beside the program.
/// </summary>
public static class BackendProgram
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>
    /// Builds the service with its endpoint mappings, one line each.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        string storage = Path.GetFullPath(app.Configuration["storage"] ?? Path.Combine(AppContext.BaseDirectory, "Storage"));
        string staticFolder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "static")).FullName;
        TelemetryIntake telemetry = new(Path.Combine(storage, "Telemetry"));
        Players players = new(Path.Combine(storage, "Players"));

        // Files under stubs/Backend/static, e.g. /FirstStrikeVersion.txt.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(staticFolder) });

        app.MapPost("/api/submitTelemetry.php", telemetry.SubmitAsync);
        app.MapGet("/stub/telemetry", telemetry.List);
        Players.Map(app, players);
        Accounts.Map(app, storage, players);
        Cards.Map(app, storage, players);

        return app;
    }
}
