// Stand-in for the Evtatec service, for the parts the Windows app calls:
//   GET  api/version                 the releases the operator has published (the EVTATEC_RELEASES file,
//                                    read at each request); an installer found in the downloads folder
//                                    gives its release's Size and a DownloadUrl on this server
//   POST api/diagnostics/client-logs each entry of a ClientLogRequest appended as one JSON line to
//                                    EVTATEC_CLIENT_LOG; 204, or 400 for a body it cannot read
//   GET  downloads/{file}            the EVTATEC_DOWNLOADS folder
using System.Text.Json;
using Evtatec.Core.Contracts;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var json = EvtatecJson.CreateOptions();
string Setting(string name, string fallback) => app.Configuration[name] is { Length: > 0 } value ? value : fallback;

var releases = Path.GetFullPath(Setting("EVTATEC_RELEASES", "releases.json"));
var downloads = Directory.CreateDirectory(Setting("EVTATEC_DOWNLOADS", "downloads")).FullName;
var clientLog = Path.GetFullPath(Setting("EVTATEC_CLIENT_LOG", "client-logs.jsonl"));
var gate = new object();

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(downloads),
    RequestPath = "/downloads",
    ServeUnknownFileTypes = true,
});

app.MapGet("/api/version", (HttpRequest request) =>
{
    var published = JsonSerializer.Deserialize<VersionResponse>(File.ReadAllText(releases), json)!;

    // A release names its installer by the file name its DownloadUrl ends in.
    AppRelease Served(AppRelease release)
    {
        // A channel the file leaves out stays null.
        var installer = release?.DownloadUrl is { } url ? new FileInfo(Path.Combine(downloads, Path.GetFileName(url))) : null;
        return installer is { Exists: true }
            ? release! with { Size = installer.Length, DownloadUrl = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(installer.Name)}" }
            : release!;
    }

    return Results.Json(new VersionResponse(Served(published.Web), Served(published.Android), Served(published.Windows)), json);
});

app.MapPost("/api/diagnostics/client-logs", async (HttpRequest request) =>
{
    ClientLogRequest? body;
    try
    {
        body = await JsonSerializer.DeserializeAsync<ClientLogRequest>(request.Body, json);
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }

    if (body?.Client is null || body.Entries is null)
    {
        return Results.BadRequest();
    }

    lock (gate)
    {
        File.AppendAllLines(clientLog, body.Entries.Select(entry => JsonSerializer.Serialize(new { body.Client, Entry = entry }, json)));
    }

    return Results.NoContent();
});

app.Run();
