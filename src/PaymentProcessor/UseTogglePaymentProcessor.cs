/*
 * Implements the card payment type on the base payment processor and shares order state through
 * PluginHelpers.OrdersData. Pay stores the transaction id against the order. ReturnPayment reads
 * that record back by the same order and transaction id and passes it, with the uploader, to
 * RefundAll. The constructor copies the static key and name into the inherited paymentSystemKey
 * and paymentSystemName.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UseTogglePlugin.Uploader;
using Brarovo.Front.Api.Attributes;

namespace Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor
{
	/// <summary>
	/// Card payment type. Pay checks the sum against the custom data, returning the payment refunds
	/// what was recorded for its transaction, and deleting it refunds its own line item.
	/// </summary>
	sealed class UseTogglePaymentProcessor : BasePaymentProcessor
	{
		private static readonly string key = "UseToggle";
		public static readonly string name = "UseToggle";
		private readonly GraphQLUploader uploader;

		[UsedImplicitly]
		public static IPaymentType paymentType
		{
			get
			{
				// Searched by key on each read; the result is not cached.
				return FindPaymentType(key);
			}
		}

		public UseTogglePaymentProcessor(GraphQLUploader uploader)
		{
			this.uploader = uploader;
			paymentSystemKey = key;
			paymentSystemName = name;
			PluginContext.Log.Info("UseTogglePaymentProcessor.ctor :: initializing... ");
		}

		public override void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// orderId.Value throws InvalidOperationException when the front passes a null order
			// id.
			var orderData = PluginHelpers.OrdersData.GetTransaction(orderId.Value, transactionId);
			PluginHelpers.RefundAll(uploader, orderData);
		}

		public override void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// The transaction is stored only after CheckPaidSum returns, so a check that throws
			// leaves nothing for ReturnPayment to find.
			CheckPaidSum(sum, context);
			PluginHelpers.OrdersData.UpdateTransaction(order.Id, transactionIdP: transactionId);
		}

		public override void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// ToRemove is static, so each deletion overwrites the result of the one before.
			UseTogglePlugin.ToRemove = PluginHelpers.Refund(uploader, order.Id, context.GetCustomData());
		}
	}
}
