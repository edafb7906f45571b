using MelveVo.Plugin.Misc.ReviewsIo.Helpers;
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using MelveVo.Plugin.Misc.ReviewsIo.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.ReviewsIo.Infrastructure;

/// <summary>
/// Configure the plugin services
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Configure services for plugin
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration root of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IReviewsIoHelper, ReviewsIoHelper>();
        services.AddHttpClient<ReviewsIoHttpClient>().WithProxy();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure HTTP request pipeline for plugin
    /// </summary>
    /// <param name="application">Builder for configuring application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 10;
}
