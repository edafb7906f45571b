namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

/// <summary>
/// Result of an attempt to send an order review invitation to Reviews.io
/// </summary>
public class ReviewsIoInvitationOutcome
{
    #region Properties

    public ReviewsIoInvitationStatus Status { get; set; }

    public int ProductCount { get; set; }

    public string Message { get; set; }

    public bool TestMode { get; set; }

    /// <summary>
    /// Gets a value indicating whether the invitation request was successful
    /// </summary>
    public bool IsSuccess => Status == ReviewsIoInvitationStatus.Success;

    /// <summary>
    /// Gets a value indicating whether the invitation was skipped because it is already sent or ineligible
    /// </summary>
    public bool IsSkipped => Status == ReviewsIoInvitationStatus.Skipped;

    /// <summary>
    /// Gets a value indicating whether the invitation request failed
    /// </summary>
    public bool IsError => Status == ReviewsIoInvitationStatus.Error;

    #endregion

    #region Methods

    public static ReviewsIoInvitationOutcome Success(int productCount, string message, bool testMode = false) =>
        new ReviewsIoInvitationOutcome
        {
            Status = ReviewsIoInvitationStatus.Success,
            ProductCount = productCount,
            Message = message,
            TestMode = testMode
        };

    public static ReviewsIoInvitationOutcome Skipped(string message) =>
        new ReviewsIoInvitationOutcome
        {
            Status = ReviewsIoInvitationStatus.Skipped,
            Message = message
        };

    public static ReviewsIoInvitationOutcome Error(string message, int productCount = 0) =>
        new ReviewsIoInvitationOutcome
        {
            Status = ReviewsIoInvitationStatus.Error,
            Message = message,
            ProductCount = productCount
        };

    #endregion
}
