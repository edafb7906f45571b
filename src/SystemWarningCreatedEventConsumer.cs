/*
 * Adds one entry to the admin system warnings when the licence check returns a message, with the
 * plugin's system name as a prefix. A null or empty message adds nothing.
 */
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.ReviewsIo;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _TestDataPlugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin TestDataPlugin)
    {
        _TestDataPlugin = TestDataPlugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _TestDataPlugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;

        // DontEncode is true, so the admin page outputs the message text without HTML encoding.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + ": " + message,
            DontEncode = true
        });
    }
}
