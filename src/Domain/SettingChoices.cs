/*
 * Settings choices for the service region, carousel style and floating side, each with an explicit
 * number.
 */
namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

public enum ReviewsIoRegion
{
    ReviewsIo = 0,
    ReviewsCoUk = 1,
}

public enum CarouselType
{
    Default = 0,
    TopHeader = 1,
    Bulky = 2,
}

public enum FloatingPosition
{
    Right = 0,
    Left = 1,
}
