/*
 * Choices for how orders are uploaded, which order event triggers an invitation, and how it is
 * sent.
 */
namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

public enum UploadOrderMode
{
    Automatically = 0,
    Manual = 1,
}

public enum InvitationTrigger
{
    OrderPaid = 0,
    OrderShipped = 1,
    OrderDelivered = 2,
}

public enum InvitationMethod
{
    Api = 0,
    BccEmail = 1,
}
