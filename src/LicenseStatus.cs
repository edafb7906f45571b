/*
 * License states with fixed numbers; 2 is unassigned, so a stored value maps by number, not by
 * position.
 */
namespace MelveVo.Plugin.Misc.ReviewsIo;

public enum LicenseStatus
{
    Unregistered = 0,
    Registered = 1,
    Expired = 3,
    BadProof = 4,
    BadSerialNumber = 5,
    Development = 6,
    ContactToSupport = 7,
    TrialExpired = 8,
}
