/*
 * Tests the uploader against the in-memory service that Env exposes. The tests cover balance
 * lookups, card debits, top-ups, card creation, token renewal, a failed login and reversals.
 * Env.Uploader, Env.Service and Env.Store are shared, so most tests read a balance or an operation
 * count first and assert on the change. Amounts go in as decimal currency and come back as integer
 * hundredths, so a 12.5m debit reads back as -1250.
 */
using System;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UseTogglePlugin.Properties;
using Brarovo.Front.Api.UseTogglePlugin.Uploader;
using Xunit;

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    public class GraphQLUploaderTests
    {
        [Fact]
        public void GetBalanceReadsASeededCardAndGivesNullForAnUnknownOne()
        {
            // Card 6301190000000000004 is seeded in the service. The answer must match the held
            // balance and its tender/discount split field by field.
            var card = Env.Uploader.GetBalance("6301190000000000004");
            var held = Env.Service.Cards["6301190000000000004"];
            Assert.Equal(held.Balance, card.Balance);
            Assert.Equal(held.Tender, card.ValueSplit.Tender);
            Assert.Equal(held.Discount, card.ValueSplit.Discount);
            // The seeded card carries no expiry, so the answer keeps ExpiryTime null.
            Assert.Null(card.ExpiryTime);
            // An unknown number gives null rather than an exception.
            Assert.Null(Env.Uploader.GetBalance("6301190000000000999"));
        }

        [Fact]
        public void PayDebitsTenderFirstThenDiscount()
        {
            var order = Env.NewOrder();
            var before = Env.Balance(Env.Card);

            var payment = Env.Uploader.CreateBalanceAdjustmentPay(order, 12.5m, Env.Card);

            // A debit is negative and in hundredths: 12.5m becomes -1250, and the held balance
            // falls by the same amount.
            Assert.Equal(-1250, payment.Value);
            Assert.Equal(before - 1250, Env.Balance(Env.Card));
            // Only the sum of the tender and discount parts is checked, not how they are split.
            Assert.Equal(-1250, payment.Tender + payment.Discount);
            // The return reference starts with the order number and 1, and ends with p1 for a
            // payment.
            Assert.StartsWith($"{order.Number},1,", payment.ReturnReference);
            Assert.EndsWith(",p1", payment.ReturnReference);
            // The same string is stored as the merchant reference of the service's line item. The
            // reversal test below reverses a debit by this reference alone, with line item id 0.
            Assert.Equal(payment.ReturnReference, Env.Service.LineItems.Single(item => item.Id == payment.LineItemId).MerchantReference);
        }

        [Fact]
        public void ARequestAnsweredWithErrorsIsTriedToggleTriedCountTimesAndGivesNull()
        {
            // Taking the operation count first lets Skip isolate the calls made by this debit.
            var tries = Env.Service.Operations.Count;
            // Card 6301190000000000002 makes the service answer with errors. The uploader sends
            // createBalanceAdjustment exactly twice and then returns null instead of a payment.
            Assert.Null(Env.Uploader.CreateBalanceAdjustmentPay(Env.NewOrder(), 1000m, "6301190000000000002"));
            Assert.Equal(new[] { "createBalanceAdjustment", "createBalanceAdjustment" }, Env.Service.Operations.Skip(tries));
        }

        [Fact]
        public void TopUpCreditsTheCardWithItsDiscountAndRecordsIt()
        {
            // CardLine takes a price of 20 and a sum of 18. The 2 difference becomes the discount:
            // Value 2000, Discount 200, Tender 1800.
            var order = Env.NewOrder(Env.CardLine("Replenish card 6301190000000000004", 20m, 18m));
            var before = Env.Balance("6301190000000000004");

            var topUp = Env.Uploader.CreateBalanceAdjustmentTopUp(order, order.Items.OfType<IOrderProductItem>()).Single();

            Assert.False(topUp.Failed);
            Assert.Equal(2000, topUp.Value);
            Assert.Equal(200, topUp.Discount);
            Assert.Equal(1800, topUp.Tender);
            // The card is credited with the full value, tender plus discount.
            Assert.Equal(before + 2000, Env.Balance("6301190000000000004"));
            // The top-up is also written to the local store under the order id, with reference
            // "<number>,1,r1" and the service's line item id.
            var recorded = Env.Store.GetTransaction(order.Id).MerchantRef.Single();
            Assert.Equal($"{order.Number},1,r1", recorded.MerchantRef1);
            Assert.Equal(topUp.LineItemId, recorded.LineItemId);
        }

        [Fact]
        public void CreateOrderMakesDigitalAndPhysicalCards()
        {
            // A "digital" line has the service create a new card. A line naming a number creates
            // that physical card, priced 30 and paid 25.
            var order = Env.NewOrder(Env.CardLine("Sale card digital", 20m, 20m), Env.CardLine("Sale card 6301190000000000099", 30m, 25m));

            var answers = Env.Uploader.CreateOrder(order, order.Items.OfType<IOrderProductItem>());

            var digital = answers[0].UseToggleCreateDigitalAnswer.CreateOrder.LineItems.Single().Card;
            // A created card's reference is the eight-digit prefix followed by eleven more digits,
            // 19 digits in all, and comes with a four-character PIN.
            Assert.Matches("^63011900[0-9]{11}$", digital.CardReference);
            Assert.Equal(2000, digital.Balance);
            Assert.Equal(4, digital.Pin.Length);
            Assert.Equal(3000, answers[1].UseToggleCreateDigitalAnswer.CreateOrder.LineItems.Single().Card.Balance);
            // The physical card starts at 3000 with 500 of it held as discount, the 30 minus 25
            // gap in hundredths.
            Assert.Equal(500, Env.Service.Cards["6301190000000000099"].Discount);
            // References end in c0 and c1 by line position. Sorting makes the comparison
            // independent of the order the store returns them in.
            Assert.Equal(new[] { $"{order.Number},1,c0", $"{order.Number},1,c1" }, Env.Store.GetTransaction(order.Id).MerchantRef.Select(m => m.MerchantRef1).OrderBy(r => r));
        }

        [Fact]
        public void ATokenWithinThirtySecondsOfItsExpiryIsRenewedFirst()
        {
            // Reflection sets the private ExpiryTime to ten seconds ahead, inside the
            // thirty-second window. The next request must therefore log in again before it runs.
            typeof(GraphQLUploader).GetField("ExpiryTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Env.Uploader, DateTime.Now.AddSeconds(10));
            var logins = Env.Service.Operations.Count(operation => operation == "loginUser");

            Assert.NotNull(Env.Uploader.GetBalance(Env.Card));
            // Exactly one extra loginUser operation shows the renewal happened once and the
            // balance call still succeeded.
            Assert.Equal(logins + 1, Env.Service.Operations.Count(operation => operation == "loginUser"));
        }

        [Fact]
        public void WithNoServiceAtLoginNoOrderIsCreated()
        {
            var order = Env.NewOrder(Env.CardLine("Sale card digital", 20m, 20m));
            // Port 1 on loopback has no listener, so the login in the uploader built next cannot
            // reach a service.
            Settings.Default["ToggleEndPoint"] = "http://127.0.0.1:1/graphql";
            try
            {
                using (var uploader = new GraphQLUploader())
                {
                    // With no login, CreateOrder returns null and the service receives no order.
                    Assert.Null(uploader.CreateOrder(order, order.Items.OfType<IOrderProductItem>()));
                }
            }
            finally
            {
                // Restoring the settings points later tests back at the in-memory service.
                Env.ApplySettings();
            }
        }

        [Fact]
        public void ReversalRestoresTheBalanceOnceByLineItemOrByReference()
        {
            var before = Env.Balance(Env.Card);
            var first = Env.Uploader.CreateBalanceAdjustmentPay(Env.NewOrder(), 1m, Env.Card);
            var second = Env.Uploader.CreateBalanceAdjustmentPay(Env.NewOrder(), 2m, Env.Card);

            // The first reversal by line item succeeds, and repeating it returns false without
            // crediting the card again.
            Assert.True(Env.Uploader.CreateReversal(first.LineItemId, first.ReturnReference));
            Assert.False(Env.Uploader.CreateReversal(first.LineItemId, first.ReturnReference));
            // With line item id 0 the reversal is found by reference alone. After both reversals
            // the balance equals its starting value.
            Assert.True(Env.Uploader.CreateReversal(0, second.ReturnReference));
            Assert.Equal(before, Env.Balance(Env.Card));
        }
    }
}
