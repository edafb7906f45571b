/*
 * Installs the plugin with API settings and star ratings on a fresh host, then walks the licence
 * through its trial, a rejected serial number, a refused trial extension and an expired trial.
 * Expiry is forced by rewriting the stored trial-start setting, after which the rating snippet
 * disappears from the product page, marking an order paid leaves a trial-ended order note, and the
 * admin warnings report the end.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ReviewsIo.Tests;

/// <summary>
/// The licence on a host of its own, installed as a new user installs it
/// </summary>
public class LicenceTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task TrialSerialNumberAndExpiry()
    {
        await fixture.InstallAsync(s => { HostFixture.UseApi(s); s.EnableStarRating = true; });
        // The warning quotes the trial end as 30 days after now in UTC, formatted as yyyy-MM-dd.
        var trialEnd = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
        Assert.Contains($"MelveVo.ReviewsIoPlugin: Trial version: enter a serial number before the trial ends on {trialEnd}.",
            await fixture.Client.GetStringAsync("/Admin/Home/Warnings"));
        Assert.Contains("ruk_rating_snippet", await fixture.Client.GetStringAsync("/classic-t-shirt"));

        // The configure form is posted with full API settings plus a serial number the licence
        // check rejects; the page reports the BadSerialNumber status in its message.
        var html = await fixture.PostAsync("/Admin/ReviewsIoSettings/Configure", ("Enabled", "true"), ("StoreId", "melvevo-demo"),
            ("ApiKey", "demo-api-key-123"), ("InvitationMethod", "Api"), ("EnableStarRating", "true"), ("SerialNumber", "ABC-123"));
        Assert.Contains("Licence status BadSerialNumber. Serial number ABC-123 is not valid for ZENDATRA_Plugin.ReviewsIo.", html);
        Assert.Contains("BadSerialNumber", html);

        html = await fixture.Client.GetStringAsync("/Admin/ReviewsIoSettings/ExtendTrial");
        Assert.Contains("The trial period of ZENDATRA_Plugin.ReviewsIo for http://127.0.0.1:5080/ cannot be extended.", html);

        await fixture.InScopeAsync(async services =>
        {
            // Moving the trial start 31 days back puts it one day past the 30-day trial; the "O"
            // format writes a round-trip ISO 8601 timestamp, and the 0 only satisfies the
            // delegate's result type.
            await services.GetRequiredService<ISettingService>().SetSettingAsync("MelveVo.ReviewsIo.TrialStartUtc", DateTime.UtcNow.AddDays(-31).ToString("O"));
            return 0;
        });
        Assert.DoesNotContain("ruk_rating_snippet", await fixture.Client.GetStringAsync("/classic-t-shirt"));
        // Marking this order paid runs the invitation path, which under the expired trial records
        // the end date in the order's notes.
        var order = fixture.NewOrder(1, 1, 1);
        await fixture.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
        Assert.Contains(fixture.NotesOf(order.Id), n => n.Note.StartsWith("Reviews.io: The trial period ended on"));
        Assert.Contains("The trial period ended on", await fixture.Client.GetStringAsync("/Admin/Home/Warnings"));
    }
}
