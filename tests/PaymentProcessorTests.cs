/*
 * Drives the plugin's card-payment and discount processors, both taken from a freshly started
 * plugin through Env.Field. Paid debits the card through the uploader and saves the reference in
 * the store, as the payment screen's button leaves it. The processors then tie front transaction
 * ids to that stored record, or reverse debits when a payment is returned or deleted. Processor
 * calls run inside Env.Run.
 */
using System;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    public class PaymentProcessorTests
    {
        private readonly UseTogglePaymentProcessor payment;
        private readonly UseToggleDiscountProcessor discount;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets processors from its own started
        /// plugin.
        /// </summary>
        public PaymentProcessorTests()
        {
            var plugin = Env.Start().Item2;
            payment = Env.Field<UseTogglePaymentProcessor>(plugin, "useTogglePayment");
            discount = Env.Field<UseToggleDiscountProcessor>(plugin, "useToggleDiscount");
        }

        /// <summary>
        /// The processors read their input from CustomData as serialized ToggleAdditionalData: Sum,
        /// MerchantRef and LineItemId.
        /// </summary>
        private static PaymentDataContext Data(ToggleAdditionalData data) => new PaymentDataContext { CustomData = JsonConvert.SerializeObject(data) };

        /// <summary>
        /// A debit of the card recorded for a new order, as the payment screen's button leaves it.
        /// </summary>
        private static (Order, Uploader.Answers.CreateBalanceAjustmentAnswer) Paid()
        {
            var order = Env.NewOrder();
            var debit = Env.Uploader.CreateBalanceAdjustmentPay(order, 1m, Env.Card);
            // Saving the reference and line item id under the order id is what lets GetTransaction
            // and the processors find this debit later.
            Env.Store.SaveTransaction(order.Id, debit.ReturnReference, debit.LineItemId);
            return (order, debit);
        }

        [Fact]
        public void PayAcceptsOnlyTheCustomDataSumAndStoresTheTransactionId()
        {
            var (order, _) = Paid();
            var context = Data(new ToggleAdditionalData { Sum = 4m });
            Guid paymentId = Guid.NewGuid(), discountId = Guid.NewGuid();

            Env.Run(() =>
            {
                // Paying 5 when the custom data says 4 is refused. The message quotes the allowed
                // sum in two-decimal form, '4.00' under the current culture.
                var refused = Assert.Throws<PaymentActionFailedException>(() => payment.Pay(5m, order, null, paymentId, null, null, null, null, null, context));
                Assert.Contains($"'{4m:0.00}'", refused.Message);
                // A context with no custom data is refused even when the sum matches.
                Assert.Throws<PaymentActionFailedException>(() => payment.Pay(4m, order, null, paymentId, null, null, null, null, null, new PaymentDataContext()));
                payment.Pay(4m, order, null, paymentId, null, null, null, null, null, context);
                // Once accepted, the payment's id is stored as the payment transaction id and the
                // discount's id as the discount transaction id. The two lookups below check this.
                discount.Pay(4m, order, null, discountId, null, null, null, null, null, context);
            });

            Assert.NotNull(Env.Store.GetTransaction(order.Id, paymentId));
            Assert.NotNull(Env.Store.GetTransaction(order.Id, null, discountId));
        }

        [Fact]
        public void APaymentEnteredByHandIsRefused()
        {
            // CollectData always throws here, so a card payment cannot be keyed in by hand from
            // the payment type.
            Env.Run(() => Assert.Throws<PaymentActionFailedException>(() => payment.CollectData(Guid.Empty, Guid.Empty, null, null, null, null)));
        }

        [Fact]
        public void ReturningOrDeletingACardPaymentReversesItsDebit()
        {
            var before = Env.Balance(Env.Card);
            var (returned, _) = Paid();
            var transactionId = Guid.NewGuid();
            // Linking the payment transaction id lets ReturnPayment find this order's stored debit
            // through that id alone.
            Env.Store.UpdateTransaction(returned.Id, transactionId);
            var (deleted, debit) = Paid();

            Env.Run(() =>
            {
                payment.ReturnPayment(1m, returned.Id, Guid.Empty, transactionId, null, null, null, null, null);
                // Deleting a payment finds its debit through the reference and line item id in the
                // custom data, not through the store.
                payment.OnPaymentDeleting(deleted, null, null, null, null, null, Data(new ToggleAdditionalData { MerchantRef = debit.ReturnReference, LineItemId = debit.LineItemId }));
            });

            // Both the returned and the deleted debit are reversed, so the card is back at its
            // starting balance.
            Assert.Equal(before, Env.Balance(Env.Card));
            // The deleted payment's line item id is left in UseTogglePlugin.ToRemove.
            Assert.Equal(debit.LineItemId, UseTogglePlugin.ToRemove.LineItemId);
        }

        [Fact]
        public void ReturningOrDeletingADiscountPaymentReversesTheOrdersDebits()
        {
            var before = Env.Balance(Env.Card);
            var (returned, _) = Paid();
            var transactionId = Guid.NewGuid();
            // The discount processor is linked through the discount transaction id instead of the
            // payment one.
            Env.Store.UpdateTransaction(returned.Id, transactionIdD: transactionId);
            var (deleted, _) = Paid();

            Env.Run(() =>
            {
                discount.ReturnPayment(1m, returned.Id, Guid.Empty, transactionId, null, null, null, null, null);
                // The deleted discount payment carries only a Sum, yet the order's debit is still
                // reversed.
                discount.OnPaymentDeleting(deleted, null, null, null, null, null, Data(new ToggleAdditionalData { Sum = 1m }));
            });

            Assert.Equal(before, Env.Balance(Env.Card));
            // ToRemove keeps the Sum of the deleted discount payment.
            Assert.Equal(1m, UseTogglePlugin.ToRemove.Sum);
        }
    }
}
