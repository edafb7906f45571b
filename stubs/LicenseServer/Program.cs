// Stand-in for the licence server: it refuses every licence check and every trial renewal.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LicenseServer;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5082");
        var app = builder.Build();

        app.MapPost("/api/licence/check", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var serial = b["serial_number"]?.ToString() ?? "";
            return serial.Trim().Length == 0
                ? Results.Json(new { status = "Unregistered", message = "No serial number was sent." })
                : Results.Json(new { status = "BadSerialNumber", message = $"Serial number {serial} is not valid for {b["system_name"]}." });
        });
        app.MapPost("/api/licence/renew-trial", async (HttpRequest r) =>
        {
            var b = await Body(r);
            return Results.Json(new { success = false, message = $"The trial period of {b["system_name"]} for {b["store_url"]} cannot be extended." });
        });
        app.MapFallback("{*path}", () => Results.NotFound());
        app.Run();
    }

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }
}
