/*
 * Provides a shared base for the plugin's payment processors. Each host callback on
 * IPaymentProcessor is a virtual method that only logs its name, prefixed with paymentSystemName,
 * so a subclass overrides just the steps it really handles. Subclasses must set paymentSystemKey
 * and paymentSystemName in their constructors, because the two public properties and every log and
 * exception text read them. FindPaymentType maps a key to a configured external payment type.
 * CheckPaidSum lets an overriding Pay reject an amount that differs from the one stored in the
 * payment's custom data. Manual data collection is always refused, so this payment kind can only
 * start from the plugin's own button.
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using System;
using System.Linq;

namespace Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor
{
	abstract class BasePaymentProcessor : IPaymentProcessor
	{
		/// <summary>
		/// Set by the subclass constructor and exposed as PaymentSystemKey; it stays null until a
		/// subclass assigns it.
		/// </summary>
		protected string paymentSystemKey;
		/// <summary>
		/// Used as the prefix of every log line and exception message in this class, so an unset
		/// value gives messages that start with no name.
		/// </summary>
		protected string paymentSystemName;

		/// <summary>
		/// Returns the external payment type that uses this key, or null when none does.
		/// </summary>
		protected static IPaymentType FindPaymentType(string key)
		{
			// Scans every payment type the host returns and picks the first whose kind is External
			// and whose payment-system key equals key. Types of other kinds are skipped even when
			// their key matches. If several external types share the key, only the first in host
			// order is returned.
			return PluginContext.Operations.GetPaymentTypes().FirstOrDefault(paymentType => paymentType.Kind == PaymentTypeKind.External
				&& PluginContext.Operations.GetPaymentSystemKey(paymentType) == key
			);
		}

		/// <summary>
		/// Pay's check: the custom data must be readable and hold the paid sum.
		/// </summary>
		protected void CheckPaidSum(decimal sum, IPaymentDataContext context)
		{
			// Parses the custom data under the 'Pay' label; when that yields null, the payment is
			// stopped with an exception naming this payment system.
			var todata = PluginHelpers.GetToggleAdditionalData(context.GetCustomData(), "Pay") ?? throw new PaymentActionFailedException(paymentSystemName + ". customData is null", false);
			// The comparison is exact on decimals: with a stored Sum of 10.00, a sum of 9.99 or
			// 10.001 both throw, and the message asks for the stored value formatted with two
			// decimals, '10.00'.
			if (todata.Sum != sum)
				throw new PaymentActionFailedException($"{paymentSystemName}. Sum can't be changed. Please set sum equal '{todata.Sum:0.00}'", false);
		}

		[UsedImplicitly]
		public string PaymentSystemKey => paymentSystemKey;

		[UsedImplicitly]
		public string PaymentSystemName => paymentSystemName;

		[UsedImplicitly]
		public virtual bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
		{
			// Returns false for every input, so a subclass that supports silent payment has to
			// override this.
			return false;
		}

		[UsedImplicitly]
		public virtual void CollectData(Guid orderId, Guid paymentTypeId, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} CollectData");
			// Always throws after logging, so entering this payment type by hand is rejected and
			// the cashier is sent to the plugin's button instead.
			throw new PaymentActionFailedException("Operation can't running manualy. Please press bottom 'UseToggle' bottom screen.", false);
		}

		[UsedImplicitly]
		public virtual void Dispose()
		{
			PluginContext.Log.Info($"{paymentSystemName} Dispose");
		}

		[UsedImplicitly]
		public virtual void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} EmergencyCancelPayment");
		}

		[UsedImplicitly]
		public virtual void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} EmergencyCancelPaymentSilently");
		}

		[UsedImplicitly]
		public virtual void OnPaymentAdded(Front.Api.Data.Orders.IOrder order, Front.Api.Data.Payments.IPaymentItem paymentItem, Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} OnPaymentAdded");
		}

		[UsedImplicitly]
		public virtual void OnPaymentDeleting(Front.Api.Data.Orders.IOrder order, Front.Api.Data.Payments.IPaymentItem paymentItem, Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} OnPaymentDeleting");
		}

		[UsedImplicitly]
		public virtual bool OnPreliminaryPaymentEditing(Front.Api.Data.Orders.IOrder order, Front.Api.Data.Payments.IPaymentItem paymentItem, Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} OnPreliminaryPaymentEditing");
			// Returns false without touching the payment; subclasses override this to take part in
			// preliminary editing.
			return false;
		}

		[UsedImplicitly]
		public virtual void Pay(decimal sum, Front.Api.Data.Orders.IOrder order, Front.Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			// Only logs; an override that must verify the amount calls CheckPaidSum first.
			PluginContext.Log.Info($"{paymentSystemName} Pay");
		}

		[UsedImplicitly]
		public virtual void PaySilently(decimal sum, Front.Api.Data.Orders.IOrder order, Front.Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} PaySilently");
		}

		[UsedImplicitly]
		public virtual void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} ReturnPayment");
		}

		[UsedImplicitly]
		public virtual void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Front.Api.UI.IViewManager viewManager)
		{
			PluginContext.Log.Info($"{paymentSystemName} ReturnPaymentWithoutOrder");
		}

		/// <summary>
		/// Unlike the other callbacks this method is not virtual, so every subclass gets only this
		/// logging behaviour.
		/// </summary>
		public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Front.Api.Data.Organization.IPointOfSale pointOfSale, Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			PluginContext.Log.Info($"{paymentSystemName} ReturnPaymentSilently");
		}
	}
}
