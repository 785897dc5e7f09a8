/*
 * Handles the discount payment type registered under the UseToggleDiscount key and overrides only
 * paying, returning and deleting. Pay checks the amount against the custom data, then records the
 * transaction id on the order's stored transaction. ReturnPayment and OnPaymentDeleting look up
 * that stored transaction and refund it through the shared uploader. Deleting also stores the
 * parsed custom data in UseTogglePlugin.ToRemove.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UseTogglePlugin.Uploader;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.UseTogglePlugin.Sql;

namespace Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor
{
	sealed class UseToggleDiscountProcessor : BasePaymentProcessor
	{
		private static readonly string key = "UseToggleDiscount";
		public static readonly string name = "UseToggle Discount";
		private readonly GraphQLUploader uploader;

		/// <summary>
		/// Looked up again on each access rather than cached, so it follows the current host
		/// configuration and is null when no external type uses this key.
		/// </summary>
		[UsedImplicitly]
		public static IPaymentType paymentType
		{
			get
			{
				return FindPaymentType(key);
			}
		}

		public UseToggleDiscountProcessor(GraphQLUploader uploader)
		{
			// Assigning the key and name here is required, because the base class logs and
			// messages read these fields.
			this.uploader = uploader;
			paymentSystemKey = key;
			paymentSystemName = name;
			PluginContext.Log.Info("UseToggleDiscountProcessor.ctor :: initializing... ");
		}

		public override void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{

			// Fetches the stored transaction for this order and transaction id and refunds all of
			// it; the sum argument is not used.
			var orderData = PluginHelpers.OrdersData.GetTransaction(orderId.Value, null, transactionId);
			PluginHelpers.RefundAll(uploader, orderData);
		}

		public override void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			CheckPaidSum(sum, context);
			PluginHelpers.OrdersData.UpdateTransaction(order.Id, transactionIdD: transactionId);
		}

		public override void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			PluginHelpers.RefundAll(uploader, PluginHelpers.OrdersData.GetTransaction(order.Id));
			UseTogglePlugin.ToRemove = PluginHelpers.GetToggleAdditionalData(context.GetCustomData(), "OnPaymentDeleting");
		}
	}
}
