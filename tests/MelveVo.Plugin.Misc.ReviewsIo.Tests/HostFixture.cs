using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using NopHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.ReviewsIo.Tests;

/// <summary>
/// The stand-in host with the plug-in, and the review-service and licence stand-ins on loopback
/// </summary>
public class HostFixture : IDisposable
{
    public WebApplicationFactory<ReviewsIoApi.Program> Api { get; } = OnLoopback(new WebApplicationFactory<ReviewsIoApi.Program>());
    public WebApplicationFactory<LicenseServer.Program> Licence { get; } = OnLoopback(new WebApplicationFactory<LicenseServer.Program>());
    public WebApplicationFactory<PluginHost> Host { get; }

    public HostFixture()
    {
        // Api and Licence are property initializers, so they run before this constructor body and
        // their servers are already listening when their addresses go into the host's settings.
        Host = new WebApplicationFactory<PluginHost>().WithWebHostBuilder(b => b
            .UseSetting("ReviewsIoApi:Url", Api.ClientOptions.BaseAddress.ToString())
            .UseSetting("LicenseServer:Url", Licence.ClientOptions.BaseAddress.ToString()));
        Client = Host.CreateClient();
    }

    private static WebApplicationFactory<T> OnLoopback<T>(WebApplicationFactory<T> factory) where T : class
    {
        factory.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        factory.StartServer();
        return factory;
    }

    public HttpClient Client { get; }

    /// <summary>
    /// The invitations the review-service stand-in has received for the seeded store
    /// </summary>
    public Task<string> ApiInvitationsAsync() =>
        new HttpClient { BaseAddress = Api.ClientOptions.BaseAddress }.GetStringAsync("product/invitation?store=melvevo-demo&apikey=demo-api-key-123");

    public NopDataStore Data => Host.Services.GetRequiredService<NopDataStore>();

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> use)
    {
        using var scope = Host.Services.CreateScope();
        return await use(scope.ServiceProvider);
    }

    public Task<string> PostAsync(string url, params (string Name, string Value)[] form) =>
        PostAsync(Client, url, form);

    public static async Task<string> PostAsync(HttpClient client, string url, params (string Name, string Value)[] form)
    {
        var response = await client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Name, f.Value))));
        // Decoding lets tests match quotes, arrows and other characters as plain text. JSON
        // responses are decoded the same way.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The plug-in installed anew with the install defaults, changed as the test needs
    /// </summary>
    public async Task InstallAsync(Action<ReviewsIoSettings> change = null)
    {
        // Uninstalling first makes the install run anew, so the install defaults replace whatever
        // an earlier test saved.
        if (Host.Services.GetRequiredService<PluginHost>().Installed)
            await PostAsync("/Admin/Plugin/Uninstall");
        await PostAsync("/Admin/Plugin/Install");
        // change sees the install defaults and may be null, which saves them unchanged. The
        // returned 0 only gives InScopeAsync a result type.
        await InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<ReviewsIoSettings>();
            change?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
            return 0;
        });
    }

    /// <summary>
    /// The store id and key match the ones ApiInvitationsAsync queries with, so invitations sent
    /// under these settings show up in that list.
    /// </summary>
    public static void UseApi(ReviewsIoSettings settings)
    {
        settings.Enabled = true;
        settings.StoreId = "melvevo-demo";
        settings.ApiKey = "demo-api-key-123";
        settings.InvitationMethod = Domain.InvitationMethod.Api;
    }

    public List<OrderNote> NotesOf(int orderId) => Data.Query(Data.OrderNotes).Where(n => n.OrderId == orderId).ToList();

    /// <summary>
    /// BillingAddressId reuses the customer id, matching the seed, which inserts one address per
    /// customer in the same order. The "T" prefix on CustomOrderNumber keeps test orders apart from
    /// seeded ones, which use the bare id. Each product becomes one item of quantity 1, and
    /// OrderTotal is left unset.
    /// </summary>
    public Order NewOrder(int storeId, int customerId, params int[] productIds)
    {
        var order = Data.Insert(Data.Orders, new Order
        {
            StoreId = storeId, CustomerId = customerId, BillingAddressId = customerId, CustomerLanguageId = 1,
            OrderStatus = OrderStatus.Pending, PaymentStatus = Nop.Core.Domain.Payments.PaymentStatus.Pending, CreatedOnUtc = DateTime.UtcNow
        });
        order.CustomOrderNumber = "T" + order.Id;
        foreach (var productId in productIds)
            Data.Insert(Data.OrderItems, new OrderItem { OrderId = order.Id, ProductId = productId, Quantity = 1 });
        return order;
    }

    public void Dispose()
    {
        Host.Dispose();
        Api.Dispose();
        Licence.Dispose();
    }
}

/// <summary>
/// Test classes marked [Collection("host")] share the single HostFixture that this definition makes
/// xUnit create and dispose.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
