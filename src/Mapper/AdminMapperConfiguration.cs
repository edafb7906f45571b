/*
 * Sets up two AutoMapper maps between the plugin settings and the admin configuration model. The
 * settings-to-model map skips model-only fields, listed by hand and found by reflection. The
 * reverse map skips several settings members, so saving the form does not copy those values from
 * the model.
 */
using System.Linq;
using AutoMapper;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Models;
using Nop.Core.Infrastructure.Mapper;

namespace MelveVo.Plugin.Misc.ReviewsIo.Mapper;

/// <summary>
/// Represents AutoMapper configuration for plugin configuration model
/// </summary>
public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
{
    /// <summary>
    /// Gets the order
    /// </summary>
    public int Order => 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="AdminMapperConfiguration"/> class.
    /// </summary>
    public AdminMapperConfiguration()
    {
        // These model fields get values from elsewhere, not from the settings object, so they are
        // excluded from mapping.
        var settingsToModel = CreateMap<ReviewsIoSettings, ConfigureModel>()
            .ForMember(model => model.ActiveStoreScopeConfiguration, mo => mo.Ignore())
            .ForMember(model => model.StoreUrl, mo => mo.Ignore())
            .ForMember(model => model.LicenseStatus, mo => mo.Ignore())
            .ForMember(model => model.TrialPeriodEnd, mo => mo.Ignore())
            .ForMember(model => model.MicrodataEnabledWarning, mo => mo.Ignore())
            .ForMember(model => model.UploadOrdersCreatedFrom, mo => mo.Ignore())
            .ForMember(model => model.UploadOrdersCreatedTo, mo => mo.Ignore())
            .ForMember(model => model.UploadOrdersIncludeAlreadySent, mo => mo.Ignore());

        // This also catches any model property with no same-named settings property, including
        // ones added later.
        foreach (var property in typeof(ConfigureModel).GetProperties()
                     .Where(p => typeof(ReviewsIoSettings).GetProperty(p.Name) == null))
        {
            // The string overload is used because the member names come from reflection.
            settingsToModel.ForMember(property.Name, mo => mo.Ignore());
        }

        // Mapping the form back onto settings leaves these members alone.
        CreateMap<ConfigureModel, ReviewsIoSettings>()
            .ForMember(settings => settings.Region, mo => mo.Ignore())
            .ForMember(settings => settings.ProductKey, mo => mo.Ignore())
            .ForMember(settings => settings.InvitationMethod, mo => mo.Ignore())
            .ForMember(settings => settings.UploadOrderMode, mo => mo.Ignore())
            .ForMember(settings => settings.InvitationTrigger, mo => mo.Ignore())
            .ForMember(settings => settings.CarouselType, mo => mo.Ignore())
            .ForMember(settings => settings.CarouselReviewType, mo => mo.Ignore())
            .ForMember(settings => settings.FloatingPosition, mo => mo.Ignore());
    }
}
