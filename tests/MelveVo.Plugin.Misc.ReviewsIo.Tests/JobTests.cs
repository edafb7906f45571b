using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ReviewsIo.Tests;

/// <summary>
/// One test a job, through the host's pages as a user works them
/// </summary>
[Collection("host")]
public class JobTests(HostFixture fixture)
{
    private const string Settings = "/Admin/ReviewsIoSettings/";

    /// <summary>
    /// Store id 0 reads the values for all stores, while a store id reads that store's overrides.
    /// For example, after the per-store save below, SettingsAsync(2) gives "second-store" and
    /// SettingsAsync() still gives "melvevo-demo".
    /// </summary>
    private Task<ReviewsIoSettings> SettingsAsync(int storeId = 0) =>
        fixture.InScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<ReviewsIoSettings>(storeId));

    [Fact]
    public async Task InstallAndUninstall()
    {
        await fixture.InstallAsync();
        Assert.Contains(fixture.Data.Query(fixture.Data.LocaleStringResources), r => r.ResourceName == "Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StoreId");
        Assert.Contains("MelveVo.ReviewsIoPlugin", (await fixture.InScopeAsync(s => s.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>())).ActiveWidgetSystemNames);
        Assert.Contains("href=\"http://localhost/Admin/ReviewsIoSettings/Configure\"", await fixture.Client.GetStringAsync("/Admin/Plugin/List"));

        await fixture.PostAsync("/Admin/Plugin/Uninstall");

        // Uninstalling removes the plug-in's locale resources and its "reviewsiosettings."
        // settings, and takes the plug-in off the active widget list.
        Assert.DoesNotContain(fixture.Data.Query(fixture.Data.LocaleStringResources), r => r.ResourceName.StartsWith("Admin.MelveVo.Plugin.Misc.ReviewsIo."));
        Assert.DoesNotContain(fixture.Data.Query(fixture.Data.Settings), s => s.Name.StartsWith("reviewsiosettings."));
        Assert.Empty((await fixture.InScopeAsync(s => s.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>())).ActiveWidgetSystemNames);
        // Leaves the plug-in installed for the tests that follow.
        await fixture.InstallAsync();
    }

    /// <summary>
    /// Lazy (.*?) with Singleline captures, across line breaks, the inner HTML of the first select
    /// with that name. If no such select exists it gives "", which makes the assertions fail.
    /// </summary>
    private static string Options(string html, string name) =>
        Regex.Match(html, $"<select[^>]*name=\"{name}\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;

    /// <summary>
    /// Expects selected="selected" to come before value inside the option tag. If no option is
    /// selected it gives "".
    /// </summary>
    private static string Selected(string html, string name) =>
        Regex.Match(Options(html, name), "<option selected=\"selected\" value=\"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// Expects name to come before value inside the input tag.
    /// </summary>
    private static string Value(string html, string name) =>
        Regex.Match(html, $"<input[^>]*name=\"{name}\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;

    [Fact]
    public async Task SettingsPageShowsTheSavedValues()
    {
        // Only StoreId is changed here. Every other value checked below is an install default:
        // Sku, OrderPaid, BccEmail, the three zones, #f8b806 and 60.
        await fixture.InstallAsync(s => s.StoreId = "melvevo-demo");

        var html = await fixture.Client.GetStringAsync(Settings + "Configure");

        Assert.Equal("Sku", Selected(html, "ProductKey"));
        Assert.Equal("OrderPaid", Selected(html, "InvitationTrigger"));
        Assert.Equal("BccEmail", Selected(html, "InvitationMethod"));
        Assert.Equal("productdetails_overview_bottom", Selected(html, "WidgetZoneStarRatingProductPage"));
        Assert.Equal("productbox_addinfo_before", Selected(html, "WidgetZoneStarRatingProductBox"));
        Assert.Equal("footer", Selected(html, "WidgetZoneBadge"));
        Assert.Equal("melvevo-demo", Value(html, "StoreId"));
        Assert.Equal("#f8b806", Value(html, "StarRatingColor"));
        Assert.Equal("60", Value(html, "RichSnippetsCacheMinutes"));
        // Each zone select offers its own list: productdetails_top is offered for the product
        // reviews, but the product page's star rating zone has no footer.
        Assert.Contains("<option value=\"productdetails_top\">", Options(html, "WidgetZoneProductReviews"));
        Assert.DoesNotContain("footer", Options(html, "WidgetZoneStarRatingProductPage"));
        Assert.Contains("Star rating zone on the product page", html);
    }

    [Fact]
    public async Task SaveSanitisesClampsRejectsAndOverridesPerStore()
    {
        await fixture.InstallAsync();

        await fixture.PostAsync(Settings + "Configure", ("Enabled", "true"), ("StoreId", " melvevo-demo "), ("ProductKey", "Gtin"),
            ("InvitationTrigger", "OrderDelivered"), ("StarRatingColor", "#abc"), ("BadgePrimaryColor", "red;}"),
            ("InvitationDelayDays", "500"), ("ProductReviewsPerPage", "0"), ("RichSnippetsCacheMinutes", "1"),
            ("WidgetZoneStarRatingProductPage", "productdetails_top"), ("WidgetZoneBadge", "admin_header"));

        // The saved values follow the save rules. " melvevo-demo " is trimmed, "#abc" is kept as a
        // short hex colour, and "red;}" falls back to #1A1A5E. The delay of 500 is clamped to 90,
        // 0 per page is raised to 1, and 1 cache minute is raised to 5. The storefront zone
        // productdetails_top is kept, while admin_header becomes "".
        var saved = await SettingsAsync();
        Assert.Equal((true, "melvevo-demo", Domain.ProductKey.Gtin, Domain.InvitationTrigger.OrderDelivered),
            (saved.Enabled, saved.StoreId, saved.ProductKey, saved.InvitationTrigger));
        Assert.Equal(("#abc", "#1A1A5E"), (saved.StarRatingColor, saved.BadgePrimaryColor));
        Assert.Equal((90, 1, 5), (saved.InvitationDelayDays, saved.ProductReviewsPerPage, saved.RichSnippetsCacheMinutes));
        Assert.Equal(("productdetails_top", ""), (saved.WidgetZoneStarRatingProductPage, saved.WidgetZoneBadge));

        // A second client has its own cookies, so the store-scope cookie set next does not reach
        // fixture.Client.
        var storeAdmin = fixture.Host.CreateClient();
        await HostFixture.PostAsync(storeAdmin, "/Admin/Home/ChangeStoreScope", ("storeId", "2"));
        // StoreId_OverrideForStore marks StoreId as a store-2 value. The returned page shows that
        // checkbox as checked.
        var html = await HostFixture.PostAsync(storeAdmin, Settings + "Configure", ("Enabled", "true"), ("StoreId", "second-store"),
            ("StoreId_OverrideForStore", "true"), ("ProductKey", "Gtin"));

        Assert.Equal("second-store", (await SettingsAsync(2)).StoreId);
        Assert.Equal("melvevo-demo", (await SettingsAsync()).StoreId);
        Assert.Matches("<input checked=\"checked\"[^>]*name=\"StoreId_OverrideForStore\"", html);
    }

    [Fact]
    public async Task TestConnectionReportsTheServiceFigures()
    {
        await fixture.InstallAsync(HostFixture.UseApi);
        var html = await fixture.PostAsync(Settings + "TestConnection");
        Assert.Contains("Connection works: 5 company reviews, average rating 4.40, 8 product reviews.", html);

        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.ApiKey = "wrong-key"; });
        html = await fixture.PostAsync(Settings + "TestConnection");
        Assert.Contains("Connection failed: stats/all → OK (200) | product/invitation → ReviewsIo API error 401", html);
    }

    [Fact]
    public async Task SendOneOrdersInvitationFromTheOrderPage()
    {
        await fixture.InstallAsync(HostFixture.UseApi);
        // Creates an order on store 1 for customer 1 with products 1 and 2, which the seed names
        // Classic T-Shirt (TS-001) and Leather Wallet (WL-002).
        var order = fixture.NewOrder(1, 1, 1, 2);
        var page = await fixture.Client.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
        Assert.Contains("Send review invitation", page);

        // The order page's button posts the body its script carries
        Task<string> PressAsync(string page) => fixture.PostAsync(Settings + "UploadOrder",
            Regex.Match(page, "body: \"([^\"]*)\"").Groups[1].Value.Split('&').Select(p => p.Split('=')).Select(p => (p[0], p[1])).ToArray());
        var sent = "{\"success\":true,\"message\":\"The review invitation has been sent.\"}";

        Assert.Equal(sent, await PressAsync(page));
        Assert.Matches($"\"order_id\":\"{order.CustomOrderNumber}\".*\"products\":\\[{{\"sku\":\"TS-001\",\"name\":\"Classic T-Shirt\"}},{{\"sku\":\"WL-002\"", await fixture.ApiInvitationsAsync());
        page = await fixture.Client.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
        Assert.Contains("Invitation sent with 2 product(s) to invitation", page);
        Assert.Contains("Send again", page);

        Assert.Equal(sent, await PressAsync(page));
        Assert.Equal(2, Regex.Matches(await fixture.ApiInvitationsAsync(), $"\"order_id\":\"{order.CustomOrderNumber}\"").Count);
        Assert.Equal(2, fixture.NotesOf(order.Id).Count(n => n.Note == "Sent 2 product(s) via invitation."));
    }

    [Fact]
    public async Task OrderPaidSendsTheInvitationAutomatically()
    {
        // With the default BccEmail method and OrderPaid trigger, marking the order paid queues a
        // BCC e-mail instead of calling the API. Customer 2 with product 2 gives "1 product(s)".
        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "merchant@example.com"; });
        var order = fixture.NewOrder(1, 2, 2);

        // MarkAsPaid publishes OrderPaidEvent and redirects to the order page, so the returned
        // HTML already shows the plug-in's note.
        var page = await fixture.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");

        Assert.Contains("BCC invitation copy is queued to send to merchant@example.com with 1 product(s).", page);
        Assert.Contains(fixture.Data.Query(fixture.Data.QueuedEmails), e => e.To == "merchant@example.com" && e.Body.Contains($"order_id:{order.CustomOrderNumber}<br />"));
    }

    /// <summary>
    /// NewOrder creates a pending order dated now. This helper then makes it paid and complete and
    /// moves its creation time to the given date.
    /// </summary>
    private Order PaidOrderOn(DateTime createdOnUtc)
    {
        var order = fixture.NewOrder(1, 1, 1);
        (order.PaymentStatus, order.OrderStatus, order.CreatedOnUtc) = (PaymentStatus.Paid, OrderStatus.Complete, createdOnUtc);
        return order;
    }

    /// <summary>
    /// The same day is used for both ends, so the period covers just that date. For example, orders
    /// at 10:00, 12:00 and 18:00 on 2020-03-01 all fall inside it.
    /// </summary>
    private Task<string> UploadAllOrdersAsync(string day) =>
        fixture.PostAsync(Settings + "UploadAllOrders", ("UploadOrdersCreatedFrom", day), ("UploadOrdersCreatedTo", day));

    [Fact]
    public async Task BulkUploadSendsThePaidOrdersOfThePeriod()
    {
        await fixture.InstallAsync(HostFixture.UseApi);
        // A date in 2020 keeps the seeded orders and the orders other tests create now out of the
        // period. Of the three orders here, only the two paid ones count, so the log reads
        // "uploaded 2" and "Paid orders found: 2".
        var paid = new[] { PaidOrderOn(new DateTime(2020, 3, 1, 10, 0, 0)), PaidOrderOn(new DateTime(2020, 3, 1, 18, 0, 0)) };
        var pending = PaidOrderOn(new DateTime(2020, 3, 1, 12, 0, 0));
        pending.PaymentStatus = PaymentStatus.Pending;

        await UploadAllOrdersAsync("2020-03-01");

        Assert.All(paid, o => Assert.Contains(fixture.NotesOf(o.Id), n => n.Note == "Sent 1 product(s) via invitation."));
        Assert.Empty(fixture.NotesOf(pending.Id));
        Assert.Contains(fixture.Data.Query(fixture.Data.Logs), l => l.ShortMessage == "Reviews.io bulk upload: uploaded 2, failed 0." && l.FullMessage.Contains("Paid orders found: 2"));
    }

    [Fact]
    public async Task BulkUploadOfMoreThanFiveHundredOrdersSendsNothing()
    {
        await fixture.InstallAsync(HostFixture.UseApi);
        // 501 paid orders on one date is one more than the 500 limit, so the upload refuses and no
        // order gets a note.
        var orders = Enumerable.Range(0, 501).Select(_ => PaidOrderOn(new DateTime(2019, 5, 1, 12, 0, 0))).ToList();

        var html = await UploadAllOrdersAsync("2019-05-01");

        Assert.Contains("501 orders were found, more than the 500 one upload may send.", html);
        Assert.All(orders, o => Assert.Empty(fixture.NotesOf(o.Id)));
    }

    private async Task<string> StorefrontAsync(string path, Action<ReviewsIoSettings> widgets)
    {
        // Reinstalls with the API settings plus the given widget switches, then fetches the
        // storefront page.
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); widgets(s); });
        return await fixture.Client.GetStringAsync(path);
    }

    [Fact]
    public async Task HeadCarriesTheWidgetScripts()
    {
        var html = await StorefrontAsync("/", s => { s.EnableStarRating = true; s.EnableCarousel = true; });
        var head = html[..html.IndexOf("</head>")];

        Assert.Contains("https://widget.reviews.io/rating-snippet/dist.js", head);
        Assert.Contains("https://widget.reviews.io/carousel-inline-iframeless/dist.js", head);
        Assert.Contains("https://assets.reviews.io/css/widgets/carousel-widget.css", head);
        // The product reviews widget is not enabled, so its polaris script stays out of the head.
        Assert.DoesNotContain("polaris/build.js", head);
    }

    [Fact]
    public async Task ZonesCarryPlaceholdersWithTheProductsSkus()
    {
        var product = await StorefrontAsync("/classic-t-shirt", s => { s.EnableStarRating = true; s.EnableProductReviews = true; });
        // The product's SKU comes first, followed by the SKUs of its three seeded combinations (S,
        // M, L). The Polaris placeholder carries product id 1.
        Assert.Contains("data-sku=\"TS-001,TS-001-S,TS-001-M,TS-001-L\"", product);
        Assert.Contains("id=\"ReviewsIoPolaris-1\"", product);

        // The home page is fetched without reinstalling. The grouped product's snippet lists its
        // own SKU and then those of its two child mugs, and there is no Polaris placeholder on it.
        var home = await fixture.Client.GetStringAsync("/");
        Assert.Contains("class=\"ruk_rating_snippet\" data-sku=\"GS-003,MG-004-R,MG-004-B\"", home);
        Assert.DoesNotContain("ReviewsIoPolaris", home);
    }

    [Fact]
    public async Task FooterCarriesTheConfigAndTheRatingAsJsonLd()
    {
        var html = await StorefrontAsync("/classic-t-shirt", s => { s.EnableStarRating = true; s.EnableRichSnippets = true; });

        Assert.Contains("\"storerating\":{\"storeid\":\"melvevo-demo\",\"lang_id\":\"en\"", html);
        // Lazy capture of the first JSON-LD script block on the page.
        var jsonLd = Regex.Match(html, "<script type=\"application/ld\\+json\">(.*?)</script>").Groups[1].Value;
        Assert.Contains("\"sku\":\"TS-001\"", jsonLd);
        Assert.Contains("\"ratingValue\":\"4.25\",\"reviewCount\":4", jsonLd);
        // The product URL is absolute, built from the test client's host and the product's SeName.
        Assert.Contains("\"url\":\"http://localhost/classic-t-shirt\"", jsonLd);
    }

    [Fact]
    public async Task DebugLogIsDownloadedAndCleared()
    {
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.showDebugInfo = true; });
        await fixture.PostAsync(Settings + "TestConnection");

        var log = await fixture.Client.GetAsync(Settings + "GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Connection test: success=True", await log.Content.ReadAsStringAsync());

        await fixture.Client.GetAsync(Settings + "ClearLogFile");
        var cleared = await fixture.Client.GetAsync(Settings + "GetLogFile");
        // After clearing, GetLogFile no longer returns the plain-text file, and the check rests on
        // the content type alone.
        Assert.Equal("text/html", cleared.Content.Headers.ContentType!.MediaType);
    }
}
