// Stand-in for the Reviews.io REST API: review statistics, product ratings and review invitations
// for the stores in data.json. Received invitations are kept in memory and can be listed again.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ReviewsIoApi;

public record Store(string StoreId, string ApiKey, string Name);
public record Review(string StoreId, string? Sku, int Rating);
public record Data(List<Store> Stores, List<Review> CompanyReviews, List<Review> ProductReviews);
public record Product(string Sku, string Name);
public record Invitation(string Store, string Type, string OrderId, string Name, string Email,
    string? TemplateId, string? DateSend, DateTime ReceivedUtc, List<Product> Products);

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5081");
        var app = builder.Build();
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), options)!;
        var invitations = new ConcurrentQueue<Invitation>();

        Store? FindStore(HttpRequest r) => data.Stores.FirstOrDefault(s => s.StoreId == Param(r, "store"));
        Store? Authorize(HttpRequest r) => FindStore(r) is { } s && s.ApiKey == Param(r, "apikey") ? s : null;

        app.MapGet("/stats/all", (HttpRequest r) =>
        {
            if (FindStore(r) is not { } s) return Error(404, "Store not found");
            object Stats(IEnumerable<Review> all)
            {
                var mine = all.Where(v => v.StoreId == s.StoreId).ToList();
                var average = mine.Count == 0 ? 0 : mine.Average(v => v.Rating);
                return new { average_rating = average.ToString("F2", CultureInfo.InvariantCulture), total_reviews = mine.Count };
            }
            return Results.Json(new
            {
                company_review_stats = Stats(data.CompanyReviews),
                product_review_stats = Stats(data.ProductReviews),
                third_party_review_stats = Stats([]),
            });
        });

        app.MapGet("/product/rating-batch", (HttpRequest r) =>
        {
            if (FindStore(r) is not { } s) return Error(404, "Store not found");
            var skus = r.Query["sku"].ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return Results.Json(skus.Select(sku =>
            {
                var mine = data.ProductReviews
                    .Where(v => v.StoreId == s.StoreId && string.Equals(v.Sku, sku, StringComparison.OrdinalIgnoreCase)).ToList();
                var average = mine.Count == 0 ? "0" : Math.Round(mine.Average(v => v.Rating), 2).ToString(CultureInfo.InvariantCulture);
                return new { sku, average_rating = average, num_ratings = mine.Count };
            }));
        });

        // Invitations are only validated and kept in this process's memory. Unlike the real
        // service, no e-mail goes out to the customer, and the queue is lost when the process
        // stops.
        app.MapPost("/invitation", (HttpRequest r) => Invite(r, "invitation"));
        app.MapPost("/merchant/invitation", (HttpRequest r) => Invite(r, "merchant"));
        app.MapPost("/product/invitation", (HttpRequest r) => Invite(r, "product"));

        app.MapGet("/product/invitation", (HttpRequest r) =>
        {
            if (Authorize(r) is not { } s) return Error(401, "Invalid store or API key");
            var mine = invitations.Where(i => i.Store == s.StoreId).Select(i => new
            {
                type = i.Type, order_id = i.OrderId, name = i.Name, email = i.Email, template_id = i.TemplateId,
                date_send = i.DateSend, received_utc = i.ReceivedUtc,
                products = i.Products.Select(p => new { sku = p.Sku, name = p.Name }),
            }).ToList();
            return Results.Json(new { store = s.StoreId, total = mine.Count, invitations = mine });
        });

        app.MapFallback("{*path}", () => Error(404, "Not found"));
        app.Run();

        async Task<IResult> Invite(HttpRequest r, string type)
        {
            if (Authorize(r) is not { } s) return Error(401, "Invalid store or API key");
            JsonObject? body = null;
            try { body = await JsonNode.ParseAsync(r.Body) as JsonObject; } catch (JsonException) { }
            if (body == null) return Invalid(["request body must be a JSON object"]);

            var errors = new List<string>();
            var (name, email, orderId) = (Text(body, "name"), Text(body, "email"), Text(body, "order_id"));
            if (name == null) errors.Add("name is required");
            if (email == null) errors.Add("email is required");
            else if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) errors.Add($"email '{email}' is not a valid e-mail address");
            if (orderId == null) errors.Add("order_id is required");

            var products = new List<Product>();
            if (type != "merchant")
            {
                var list = body["products"] as JsonArray ?? new JsonArray();
                if (type == "product" && list.Count == 0) errors.Add("products must contain at least one product");
                for (var i = 0; i < list.Count; i++)
                {
                    var sku = Text(list[i] as JsonObject, "sku");
                    if (sku == null && type == "product") errors.Add($"products[{i}].sku is required");
                    var productName = Text(list[i] as JsonObject, "name");
                    if (productName == null && type == "product") errors.Add($"products[{i}].name is required");
                    products.Add(new Product(sku ?? "", productName ?? ""));
                }
            }
            if (errors.Count > 0) return Invalid(errors);

            invitations.Enqueue(new Invitation(s.StoreId, type, orderId!, name!, email!,
                Text(body, "template_id"), Text(body, "date_send"), DateTime.UtcNow, products));
            return Results.Json(new { status = "success", message = "Invitation queued" });
        }
    }

    static string? Param(HttpRequest r, string key) =>
        r.Query[key].FirstOrDefault() is { Length: > 0 } q ? q : r.Headers[key].FirstOrDefault();

    static string? Text(JsonObject? o, string key) => o?[key]?.ToString().Trim() is { Length: > 0 } v ? v : null;

    static IResult Error(int code, string message) => Results.Json(new { status = "error", message }, statusCode: code);

    static IResult Invalid(IEnumerable<string> errors) =>
        Results.Json(new { status = "error", errors = errors.Select(message => new { message }) });
}
