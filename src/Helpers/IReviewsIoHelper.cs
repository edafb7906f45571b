/*
 * Contract for the review-service work: reacting to order events, sending single invitations, bulk
 * uploading over an optional date range, testing the connection, and looking up ratings for
 * storefront display. It also exposes configuration checks and the invitation state of each order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Misc.ReviewsIo.Api;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;

namespace MelveVo.Plugin.Misc.ReviewsIo.Helpers
{
    public interface IReviewsIoHelper
    {
        Task ProcessOrderEventAsync(Order order, InvitationTrigger trigger);

        Task<ReviewsIoInvitationOutcome> SendInvitationAsync(Order order, bool force = false);

        Task<ReviewsIoBulkUploadResult> BulkUploadOrdersAsync(DateTime? createdFromUtc, DateTime? createdToUtc, bool includeAlreadySent);

        Task<ReviewsIoConnectionTestResult> TestConnectionAsync(int storeId);

        Task<IList<ReviewsIoProductRating>> GetProductRatingsAsync(int storeId, string skuList);

        /// <summary>
        /// Returns a string, the same type that GetProductRatingsAsync takes as skuList.
        /// </summary>
        Task<string> GetProductSkuListAsync(Product product, ReviewsIoSettings settings);

        /// <summary>
        /// The tuple gives a sent flag, an optional UTC time and the last result saved.
        /// </summary>
        Task<(bool Sent, DateTime? OnUtc, string LastResult)> GetInvitationStateAsync(Order order);

        bool IsPluginEnabled(ReviewsIoSettings settings);

        string GetInvitationSetupProblem(ReviewsIoSettings settings);
    }
}
