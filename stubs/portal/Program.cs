// A stand-in for the parents' portal, so that the Guard can be tried on one
// machine. It is not the portal: it keeps no accounts and pairs nothing, and
// takes any device that names itself in both headers. The parent's settings
// come from portal.json beside it, read anew for every request; the reports
// that the Guard posts are kept in reports/.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
string home = app.Environment.ContentRootPath;
string reports = Path.Combine(home, "reports");
JsonNode Settings() => JsonNode.Parse(File.ReadAllText(Path.Combine(home, "portal.json")))!;

// Every request names the device, as PortalClient sends it.
app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(context.Request.Headers["X-Device-Id"])
        || string.IsNullOrEmpty(context.Request.Headers["X-Device-Secret"]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

// Keeps the device's inventory and usage, and answers the parent's rules with today's grants.
app.MapPost("/api/v1/client/sync", async (HttpRequest request) =>
{
    var report = await JsonNode.ParseAsync(request.Body);
    Directory.CreateDirectory(reports);
    string device = Uri.EscapeDataString(request.Headers["X-Device-Id"]!);
    await File.WriteAllTextAsync(Path.Combine(reports, device + ".json"), report?.ToJsonString());

    var settings = Settings();
    var grants = settings["grantedMinutes"]?.AsObject() ?? new JsonObject();
    return Results.Json(new
    {
        rules = settings["rules"],
        screenTimeRules = settings["screenTimeRules"],
        manualLock = settings["manualLock"]?.GetValue<bool>() ?? false,
        decision = new
        {
            localDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            rules = grants.Select(g => new { ruleId = g.Key, grantedMinutes = g.Value!.GetValue<int>() }),
        },
    });
});

// Offers the update of the settings when its version is newer than the device's.
app.MapPost("/api/v1/client/update-check", async (HttpRequest request) =>
{
    var posted = await JsonNode.ParseAsync(request.Body);
    var update = Settings()["update"];
    if (!Version.TryParse(update?["version"]?.GetValue<string>(), out var latest)
        || !Version.TryParse(posted?["currentVersion"]?.GetValue<string>(), out var current)
        || latest <= current)
        return Results.Json(new { updateAvailable = false });

    byte[] file = await File.ReadAllBytesAsync(Path.Combine(home, update!["file"]!.GetValue<string>()));
    return Results.Json(new
    {
        updateAvailable = true,
        latestVersion = update["version"]!.GetValue<string>(),
        url = update["url"]?.GetValue<string>(),
        mandatory = update["mandatory"]?.GetValue<bool>() ?? false,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(file)),
    });
});

app.Run();
