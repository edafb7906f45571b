/*
 * Checks the rules behind the invitation and rating jobs by resolving IReviewsIoHelper inside a
 * fixture scope, calling ReviewsIoErrorParser directly, and driving order events through admin
 * posts. Most tests reinstall settings with fixture.InstallAsync, create an order, call
 * SendInvitationAsync, then inspect the outcome, the order notes, the queued emails or the
 * invitations recorded by the fixture's API. Being in the xUnit "host" collection, these tests do
 * not run in parallel with other classes of that collection, which matters because they change
 * shared settings and data.
 */
using MelveVo.Plugin.Misc.ReviewsIo.Api;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;

namespace MelveVo.Plugin.Misc.ReviewsIo.Tests;

/// <summary>
/// The rules the jobs rest on, through the helper as the host registers it
/// </summary>
[Collection("host")]
public class RuleTests(HostFixture fixture)
{
    /// <summary>
    /// Runs the delegate against the helper resolved through fixture.InScopeAsync, so each call
    /// gets the helper as the host registers it.
    /// </summary>
    private Task<T> HelperAsync<T>(Func<IReviewsIoHelper, Task<T>> use) =>
        fixture.InScopeAsync(services => use(services.GetRequiredService<IReviewsIoHelper>()));

    /// <summary>
    /// Finds the order in the fixture data by id; force is passed through so an already-sent
    /// invitation can be sent again.
    /// </summary>
    private Task<ReviewsIoInvitationOutcome> SendAsync(int orderId, bool force = false) =>
        HelperAsync(async helper => await helper.SendInvitationAsync(fixture.Data.Orders.First(o => o.Id == orderId), force));

    [Fact]
    public async Task SetupProblemNamesWhatIsMissing()
    {
        // The six cases are: no settings, disabled but with a BCC address, BCC method without an
        // address, complete BCC, API with a store id but no key, and complete API; null means
        // nothing is missing.
        var problems = await HelperAsync(helper => Task.FromResult(new[]
        {
            helper.GetInvitationSetupProblem(null),
            helper.GetInvitationSetupProblem(new ReviewsIoSettings { Enabled = false, BccEmail = "a@b.com" }),
            helper.GetInvitationSetupProblem(new ReviewsIoSettings { Enabled = true, InvitationMethod = InvitationMethod.BccEmail }),
            helper.GetInvitationSetupProblem(new ReviewsIoSettings { Enabled = true, InvitationMethod = InvitationMethod.BccEmail, BccEmail = "a@b.com" }),
            helper.GetInvitationSetupProblem(new ReviewsIoSettings { Enabled = true, InvitationMethod = InvitationMethod.Api, StoreId = "s" }),
            helper.GetInvitationSetupProblem(new ReviewsIoSettings { Enabled = true, InvitationMethod = InvitationMethod.Api, StoreId = "s", ApiKey = "k" })
        }));

        // A disabled plugin is reported before any address check, even when a BCC address is
        // present.
        Assert.Equal("Reviews.io plugin is disabled.", problems[0]);
        Assert.Equal("Reviews.io plugin is disabled.", problems[1]);
        Assert.StartsWith("BCC email/merchant account is missing", problems[2]);
        Assert.Null(problems[3]);
        Assert.StartsWith("Store ID or API key is missing", problems[4]);
        Assert.Null(problems[5]);
    }

    [Fact]
    public void ErrorParserReadsEveryErrorShape()
    {
        // Defaults build a successful 200 response, so body-only calls test how JSON error shapes
        // are read from an otherwise successful reply.
        static string Parse(string body, bool success = true, int status = 200, string error = null) =>
            ReviewsIoErrorParser.TryGetError(new ReviewsIoApiResponse { IsSuccess = success, StatusCode = status, Body = body, ErrorMessage = error });

        // A failed response with its own ErrorMessage returns that message; with none and an empty
        // body, the status code forms a generic message.
        Assert.Equal("ReviewsIo API error 401", Parse("{}", false, 401, "ReviewsIo API error 401"));
        Assert.Equal("Request failed with status 500.", Parse("", false, 500));
        // Error arrays may mix objects carrying message with plain strings; the parts are joined
        // with single spaces.
        Assert.Equal("bad email no name", Parse("""{"status":"error","errors":[{"message":"bad email"},"no name"]}"""));
        Assert.Equal("Store not found", Parse("""{"status":"error","message":"Store not found"}"""));
        Assert.Equal("no sku", Parse("""{"success":false,"message":"no sku"}"""));
        // Objects in errors may use detail or code in place of message.
        Assert.Equal("first second", Parse("""{"errors":[{"detail":"first"},{"code":"second"}]}"""));
        // A string "1" in success counts as success, and a body that is not JSON yields no error.
        Assert.Null(Parse("""{"success":"1","message":"ok"}"""));
        Assert.Null(Parse("OK"));
        // A 400-character error message comes back trimmed to 301 characters.
        Assert.Equal(300 + 1, Parse("", false, 500, new string('x', 400)).Length);
    }

    [Fact]
    public async Task AlreadySentInvitationIsSkippedUnlessForced()
    {
        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "merchant@example.com"; });
        var order = fixture.NewOrder(1, 1, 1);

        // The first send succeeds, the second is skipped as already sent, and the forced third
        // succeeds, so two completed-order emails are queued for this order.
        Assert.True((await SendAsync(order.Id)).IsSuccess);
        var again = await SendAsync(order.Id);
        Assert.True(again.IsSkipped);
        Assert.StartsWith("Invitation already sent", again.Message);
        Assert.True((await SendAsync(order.Id, force: true)).IsSuccess);
        Assert.Equal(2, fixture.Data.Query(fixture.Data.QueuedEmails).Count(e => e.Subject == $"Order #{order.CustomOrderNumber} has been completed"));
    }

    [Fact]
    public async Task InvitationIsSkippedWithANoteWhenItCannotBeSent()
    {
        // Each of the three setups leads to a skipped send that also leaves an order note; this
        // order's customer gives the missing-email outcome.
        await fixture.InstallAsync(HostFixture.UseApi);
        var noEmail = fixture.NewOrder(1, 3, 1);
        Assert.Equal("Customer email is missing.", (await SendAsync(noEmail.Id)).Message);
        Assert.Contains(fixture.NotesOf(noEmail.Id), n => n.Note.Contains("customer's email is missing"));

        // Gtin is the product key and falling back to the product id is off, so the line with
        // product 6 has no key and the product invitation is skipped.
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.ProductKey = ProductKey.Gtin; s.FallbackToProductId = false; });
        var noKey = fixture.NewOrder(1, 1, 6);
        Assert.True((await SendAsync(noKey.Id)).IsSkipped);
        Assert.Contains(fixture.NotesOf(noKey.Id), n => n.Note.Contains("product invitation was not sent") && n.Note.Contains("no key for Gtin"));

        // Legacy endpoints are on but both the company and product invitations are turned off,
        // leaving nothing to send.
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.UseLegacyInvitationEndpoints = true; s.LegacySendCompanyInvitation = false; s.LegacySendProductInvitation = false; });
        var noEndpoint = fixture.NewOrder(1, 1, 1);
        Assert.Equal("No invitation endpoints are enabled in settings.", (await SendAsync(noEndpoint.Id)).Message);
        Assert.Contains(fixture.NotesOf(noEndpoint.Id), n => n.Note.Contains("no invitation endpoints"));
    }

    [Fact]
    public async Task TestModeWritesTheRequestToANoteAndSendsNothing()
    {
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.TestMode = true; });
        var order = fixture.NewOrder(1, 1, 1);

        // In test mode the outcome succeeds, the note holds the request JSON with its sku, the API
        // records nothing for this order, and the order is not marked sent.
        var outcome = await SendAsync(order.Id);

        Assert.True(outcome.IsSuccess && outcome.TestMode);
        Assert.Contains(fixture.NotesOf(order.Id), n => n.Note.Contains("test mode enabled") && n.Note.Contains("\"sku\": \"TS-001\""));
        Assert.DoesNotContain($"\"{order.CustomOrderNumber}\"", await fixture.ApiInvitationsAsync());
        Assert.False((await HelperAsync(h => h.GetInvitationStateAsync(order))).Sent);
    }

    [Fact]
    public async Task LegacyEndpointsReportTheOneThatFails()
    {
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.UseLegacyInvitationEndpoints = true; });
        // A product with an empty name makes the product-reviews request fail while the merchant
        // request still reaches the API.
        var unnamed = fixture.Data.Insert(fixture.Data.Products, new Product { Name = "", Sku = "NN-001" });
        var order = fixture.NewOrder(1, 1, unnamed.Id);

        // The message names only the failing endpoint and is stored as the order's LastResult.
        var outcome = await SendAsync(order.Id);

        Assert.True(outcome.IsError);
        Assert.StartsWith("Product-reviews: ", outcome.Message);
        Assert.DoesNotContain("Merchant-reviews", outcome.Message);
        Assert.Contains(fixture.NotesOf(order.Id), n => n.Note.StartsWith("Reviews.io: Product-reviews: "));
        Assert.Contains($"\"type\":\"merchant\",\"order_id\":\"{order.CustomOrderNumber}\"", await fixture.ApiInvitationsAsync());
        Assert.Equal(outcome.Message, (await HelperAsync(h => h.GetInvitationStateAsync(order))).LastResult);
    }

    [Fact]
    public async Task BccInvitationNeedsAValidAddressAndAnEmailAccount()
    {
        // An address that is not a valid email skips the send with a note naming the value.
        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "not-an-address"; });
        var invalid = fixture.NewOrder(1, 1, 1);
        Assert.True((await SendAsync(invalid.Id)).IsSkipped);
        Assert.Contains(fixture.NotesOf(invalid.Id), n => n.Note.Contains("BCC email/merchant account is invalid: not-an-address"));

        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "merchant@example.com"; });
        // The email accounts are copied before clearing so the finally block can restore them even
        // if the assertion fails, keeping them for later tests on the same data.
        var accounts = fixture.Data.Query(fixture.Data.EmailAccounts);
        fixture.Data.EmailAccounts.Clear();
        var noAccount = fixture.NewOrder(1, 1, 1);
        try
        {
            Assert.True((await SendAsync(noAccount.Id)).IsError);
        }
        finally
        {
            fixture.Data.EmailAccounts.AddRange(accounts);
        }
        Assert.Contains(fixture.NotesOf(noAccount.Id), n => n.Note.StartsWith("Reviews.io: No email account is configured"));
    }

    [Fact]
    public async Task BccInvitationQueuesTheOrderForTheMerchantAddress()
    {
        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "merchant@example.com"; s.TemplateId = "tpl-7"; });
        // This order carries two lines, so the body lists both SKUs and the note counts 2
        // products.
        var order = fixture.NewOrder(1, 1, 1, 4);

        Assert.True((await SendAsync(order.Id)).IsSuccess);

        var email = fixture.Data.Query(fixture.Data.QueuedEmails).Last();
        // The copy goes to the merchant address from the store's email account, with the order
        // details as key:value lines separated by <br />.
        Assert.Equal(("merchant@example.com", "shop@example.com"), (email.To, email.From));
        Assert.Equal($"Order #{order.CustomOrderNumber} has been completed", email.Subject);
        foreach (var line in new[] { "name:Jane Smith<br />", $"order_id:{order.CustomOrderNumber}<br />", "email:jane.smith@example.com<br />", "sku:TS-001<br />", "sku:MG-004-R<br />", "template_id:tpl-7<br />" })
            Assert.Contains(line, email.Body);
        Assert.Contains(fixture.NotesOf(order.Id), n => n.Note.StartsWith("BCC invitation copy is queued to send to merchant@example.com with 2 product(s)"));
    }

    [Fact]
    public async Task SkuListTakesCombinationsGroupedChildrenAndFallbackUpToFifty()
    {
        // Sixty combinations plus the base SKU would make 61 entries; the list stops at 50, the
        // base SKU followed by MANY-0 through MANY-48.
        var product = fixture.Data.Insert(fixture.Data.Products, new Product { Name = "Many", SeName = "many", Sku = "MANY" });
        for (var i = 0; i < 60; i++)
            fixture.Data.Insert(fixture.Data.Combinations, new ProductAttributeCombination { ProductId = product.Id, Sku = $"MANY-{i}" });

        Task<string> Skus(int productId, bool combinations = true, bool fallback = true) => HelperAsync(h => h.GetProductSkuListAsync(
            fixture.Data.Products.First(p => p.Id == productId),
            new ReviewsIoSettings { ProductKey = ProductKey.Sku, IncludeCombinationSkus = combinations, FallbackToProductId = fallback }));

        // Product 1 gives its own SKU and then its three combination SKUs, or only its own with
        // combinations off.
        Assert.Equal("TS-001,TS-001-S,TS-001-M,TS-001-L", await Skus(1));
        Assert.Equal("TS-001", await Skus(1, combinations: false));
        // Product 3 adds the SKUs of its grouped children after its own.
        Assert.Equal("GS-003,MG-004-R,MG-004-B", await Skus(3));
        // Product 6 has no SKU, so its id is used, or an empty list when fallback is off.
        Assert.Equal("6", await Skus(6));
        Assert.Equal("", await Skus(6, fallback: false));
        var many = (await Skus(product.Id)).Split(',');
        Assert.Equal(50, many.Length);
        Assert.Equal(("MANY", "MANY-48"), (many[0], many[^1]));
    }

    [Fact]
    public async Task RatingsAreCachedPerSkuListAndErrorsAreCachedToo()
    {
        await fixture.InstallAsync(HostFixture.UseApi);
        Task<IList<ReviewsIoProductRating>> Ratings(string skus) => HelperAsync(h => h.GetProductRatingsAsync(1, skus));

        // The API's figures come back per SKU list: 4.67 from three ratings for the shirt and 4
        // from two for the wallet.
        var shirt = Assert.Single(await Ratings("TS-001"));
        Assert.Equal((4.67m, 3), (shirt.AverageRating, shirt.NumRatings));
        var wallet = Assert.Single(await Ratings("WL-002"));
        Assert.Equal((4m, 2), (wallet.AverageRating, wallet.NumRatings));

        // An unknown store makes the ratings call answer 404, so no rich-snippet ld+json is
        // rendered.
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.StoreId = "unknown-store"; s.EnableRichSnippets = true; });
        int Errors() => fixture.Data.Query(fixture.Data.Logs).Count(l => l.ShortMessage == "ReviewsIo API 404");
        var before = Errors();
        Assert.DoesNotContain("ld+json", await fixture.Client.GetStringAsync("/leather-wallet"));
        Assert.DoesNotContain("ld+json", await fixture.Client.GetStringAsync("/leather-wallet"));
        // Two page loads log the 404 once, showing the failed lookup is cached as well.
        Assert.Equal(before + 1, Errors());
    }

    [Fact]
    public async Task OrderEventsOfAnotherTriggerOrModeDoNothing()
    {
        // With OrderShipped as the trigger, marking paid leaves no note and shipping leaves
        // exactly one.
        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "merchant@example.com"; s.InvitationTrigger = InvitationTrigger.OrderShipped; });
        var wrongTrigger = fixture.NewOrder(1, 1, 1);
        await fixture.PostAsync($"/Admin/Order/MarkAsPaid/{wrongTrigger.Id}");
        Assert.Empty(fixture.NotesOf(wrongTrigger.Id));
        await fixture.PostAsync($"/Admin/Order/Ship/{wrongTrigger.Id}");
        Assert.Single(fixture.NotesOf(wrongTrigger.Id));

        // In manual upload mode, marking paid starts nothing and leaves no notes.
        await fixture.InstallAsync(s => { s.Enabled = true; s.BccEmail = "merchant@example.com"; s.UploadOrderMode = UploadOrderMode.Manual; });
        var manual = fixture.NewOrder(1, 1, 1);
        await fixture.PostAsync($"/Admin/Order/MarkAsPaid/{manual.Id}");
        Assert.Empty(fixture.NotesOf(manual.Id));
    }
}
