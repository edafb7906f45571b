/*
 * Forwards three platform events (order paid, shipment sent and shipment delivered) to the
 * helper's ProcessOrderEventAsync, each tagged with its own InvitationTrigger value. An order-paid
 * event carries the order itself, while shipment events carry only a shipment, so the order is
 * first loaded by the shipment's OrderId. Each handler logs any exception and swallows it, and
 * drops any failure of the logger too, so no handler throws back to the event publisher.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.ReviewsIo
{
    public class EventConsumer : 
        IConsumer<OrderPaidEvent>,
        IConsumer<ShipmentSentEvent>,
        IConsumer<ShipmentDeliveredEvent>
    {
        private readonly IReviewsIoHelper _reviewsIoHelper;
        private readonly IOrderService _orderService;
        private readonly ILogger _logger;

        public EventConsumer(IReviewsIoHelper reviewsIoHelper, IOrderService orderService, ILogger logger)
        {
            _reviewsIoHelper = reviewsIoHelper;
            _orderService = orderService;
            _logger = logger;
        }

        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            try
            {
                // A null event or a null order ends the handler quietly: nothing is processed and
                // nothing is logged.
                if (eventMessage?.Order != null)
                {
                    await _reviewsIoHelper.ProcessOrderEventAsync(eventMessage.Order, InvitationTrigger.OrderPaid);
                }
            }
            catch (System.Exception ex)
            {
                // Never let exceptions bubble to Nop core; log instead
                try
                {
                    await _logger.ErrorAsync($"Reviews.io: Error processing OrderPaidEvent (orderId={eventMessage?.Order?.Id}): {ex.Message}", ex);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Both shipment handlers share ProcessShipmentEventAsync and differ only in the trigger
        /// they pass.
        /// </summary>
        public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
        {
            await ProcessShipmentEventAsync(eventMessage?.Shipment, InvitationTrigger.OrderShipped);
        }

        public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
        {
            await ProcessShipmentEventAsync(eventMessage?.Shipment, InvitationTrigger.OrderDelivered);
        }

        private async Task ProcessShipmentEventAsync(Shipment shipment, InvitationTrigger trigger)
        {
            try
            {
                // A missing shipment is skipped without a log entry, just like a missing order in
                // the paid handler.
                if (shipment == null)
                    return;

                // The shipment holds only the order id, so the order must be fetched; an id with
                // no matching order is skipped silently.
                var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
                if (order != null)
                {
                    await _reviewsIoHelper.ProcessOrderEventAsync(order, trigger);
                }
            }
            catch (System.Exception ex)
            {
                // The nested try keeps a throwing logger from escaping, so the handler still
                // completes normally.
                try
                {
                    await _logger.ErrorAsync($"Reviews.io: Error processing shipment event (trigger={trigger}, shipmentId={shipment?.Id}): {ex.Message}", ex);
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
