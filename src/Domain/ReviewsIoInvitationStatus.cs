/*
 * Outcome of one invitation attempt: sent, skipped or failed.
 */
namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

public enum ReviewsIoInvitationStatus
{
    Success = 0,
    Skipped = 1,
    Error = 2,
}
