/*
 * Calls the plugin's private front handlers by name through Env.Call. Scripted answers go to
 * Env.Run as newline-separated input, and the test asserts on the captured output tagged
 * [MESSAGE], [POPUP] or [KEYPAD], or on receipt markup. The tests cover adding sale and top-up
 * card lines from scans, swipes and manual entry, the checks before paying with a card, and
 * balance receipts. They also cover top-ups and card creation at bill time, storno refunds, the
 * one-per-line quantity rule and culture switching. Lines the handlers add use the "Sale card ..."
 * and "Replenish card ..." names that CardLine gives lines elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor;
using Brarovo.Front.Api.UseTogglePlugin.Reports;
using Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers;
using Xunit;

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    public class UseTogglePluginHandlerTests
    {
        /// <summary>
        /// The field initializer starts a new plugin for every test instance.
        /// </summary>
        private readonly UseTogglePlugin plugin = Env.Start().Item2;
        private IOperationService Os => Env.Terminal;
        private IViewManager View => Env.Terminal.View;

        /// <summary>
        /// Line assumes the order holds exactly one product item.
        /// </summary>
        private static IOrderProductItem Line(Order order) => order.Items.OfType<IOrderProductItem>().Single();

        [Fact]
        public void AnUnknownScannedCardIsSoldAtTheChosenSalePrice()
        {
            var order = Env.NewOrder();
            // A number unknown to the service becomes a sale line. Answering 2 to the price choice
            // gives 50, set both as the line's open price and as the order total.
            Env.Run(() => Env.Call(plugin, "OrderEditBarcodeScanned", ("6301190000000000777", (IOrder)order, Os, View)), "2\n");

            Assert.Equal("Sale card 6301190000000000777", Line(order).ProductCustomName);
            Assert.Equal(50m, Line(order).OpenPrice);
            Assert.Equal(50m, order.ResultSum);
        }

        [Fact]
        public void AKnownSwipedCardIsToppedUpAndAnEmptyEntrySellsADigitalCard()
        {
            var order = Env.NewOrder();
            // The "track:" prefix feeds the input as a card swipe with track data ";<number>?". A
            // known card becomes a replenish line, and answer 2 gives 20.5.
            Env.Run(() => Env.Call(plugin, "ButtonToOrderEditScreen", ((IOrder)order, Os, View)), $"track:;{Env.Card}?\n2\n");
            var other = Env.NewOrder();
            // An empty card entry followed by answer 1 adds a digital sale card at 25.
            Env.Run(() => Env.Call(plugin, "ButtonToOrderEditScreen", ((IOrder)other, Os, View)), "\n1\n");

            Assert.Equal($"Replenish card {Env.Card}", Line(order).ProductCustomName);
            Assert.Equal(20.5m, Line(order).ResultSum);
            Assert.Equal("Sale card digital", Line(other).ProductCustomName);
            Assert.Equal(25m, Line(other).ResultSum);
        }

        [Fact]
        public void AWrongNumberOrACardAlreadyOnTheOrderAddsNothing()
        {
            var order = Env.NewOrder(Env.CardLine($"Sale card {Env.Card}", 25m, 25m));

            // Track data with a five-digit number is rejected with a message, and the handler
            // returns false.
            var wrong = Env.Run(() => Assert.False((bool)Env.Call(plugin, "OrderEditCardSlided", (new CardInputDialogResult(";12345?"), (IOrder)order, Os, View))));
            // A card that is already a sale line on the order gets an error popup and returns
            // false even after answering 1.
            var twice = Env.Run(() => Assert.False((bool)Env.Call(plugin, "OrderEditBarcodeScanned", (Env.Card, (IOrder)order, Os, View))), "1\n");
            // With no answer to the amount prompt, nothing is added and the "Sale amount not
            // specified" message shows.
            var cancelled = Env.Run(() => Assert.False((bool)Env.Call(plugin, "OrderEditBarcodeScanned", ("6301190000000000778", (IOrder)order, Os, View))));

            Assert.Contains("[MESSAGE] UseToggle: The card number 12345 entered through the reader is not in the correct format.", wrong);
            Assert.Contains($"[POPUP] Error: UseToggle\nOrder {order.Number} already has Sale\n{Env.Card} card.", twice);
            Assert.Contains("[MESSAGE] UseToggle: Sale amount not specified.", cancelled);
            Assert.Single(order.Items);
        }

        [Fact]
        public void PayingWithACardStopsBeforeTheKeypadWhenTheCardCantPay()
        {
            var order = Env.NewOrder(Env.CardLine("Sale card digital", 10m, 10m));
            // Pay presses the payment-screen button with an empty tuple and answers the card
            // prompt with the given number.
            string Pay(IOrder payOrder, string card) => Env.Run(() => Env.Call(plugin, "AddButtonToPaymentScreen", (payOrder, Os, View, (Guid.Empty, "", false, ""))), card + "\n");

            // An empty card number fails the length check.
            Assert.Contains("[POPUP] Error: Incorrect length.", Pay(order, ""));
            Assert.Contains("[POPUP] Error: Card 6301190000000000999 not found.", Pay(order, "6301190000000000999"));
            // The seeded cards ...0002 and ...0003 stand for a negative balance and an expired
            // card, and each gets its own popup.
            Assert.Contains("[POPUP] Error: Card 6301190000000000002 has negative balance.", Pay(order, "6301190000000000002"));
            Assert.Contains("[POPUP] Error: Card 6301190000000000003 has expired. Use other card.", Pay(order, "6301190000000000003"));
            // A 10 payment covers the 10 order, so the card is not used. The same holds once
            // payments exceed the total, 12 against 10.
            order.PaymentList.Add(new PaymentItem { Sum = 10m, Type = Env.Terminal.PaymentTypes[0] });
            Assert.Contains("[POPUP] UseToggle: The order has enough money to pay.", Pay(order, Env.Card));
            order.PaymentList.Add(new PaymentItem { Sum = 2m, Type = Env.Terminal.PaymentTypes[0] });
            Assert.Contains("[POPUP] UseToggle: The order has enough money to pay.", Pay(order, Env.Card));
            // When the order is already covered, no amount keypad is shown.
            Assert.DoesNotContain("[KEYPAD]", Pay(order, Env.Card));
        }

        [Fact]
        public void CheckingABalancePrintsTheCardsBalanceReceipt()
        {
            var card = Env.Service.Cards[Env.Card];
            // Menu answer 1 chooses the balance check, followed by the card number. The receipt is
            // read from the captured output because the printer is null.
            var printed = Env.Run(() => Env.Call(plugin, "AddButtonToPluginsMenu", (View, (IReceiptPrinter)null)), $"1\n{Env.Card}\n");
            var unknown = Env.Run(() => Env.Call(plugin, "AddButtonToPluginsMenu", (View, (IReceiptPrinter)null)), "1\n6301190000000000999\n");

            Assert.Contains($"<pair left=\"Card\" right=\"{Env.Card}\" />", printed);
            // Amounts print as hundredths divided by 100 in F format: a tender of 1234 prints as
            // 12.34.
            Assert.Contains($"<pair left=\"Tender\" right=\"{card.Tender / 100m:F}\" />", printed);
            Assert.Contains($"<pair left=\"Discount\" right=\"{card.Discount / 100m:F}\" />", printed);
            Assert.Contains("<pair left=\"Expiry date\" right=\"", printed);
            Assert.Contains("[POPUP] Error: Card 6301190000000000999 not found.", unknown);
        }

        [Fact]
        public void ABillTopsUpAndCreatesCardsAndPrintsBothReceipts()
        {
            var before = Env.Balance("6301190000000000004");
            var order = Env.NewOrder(Env.CardLine("Replenish card 6301190000000000004", 10m, 10m), Env.CardLine("Sale card digital", 25m, 25m));
            // Bill status makes BeforeDoCheque run the top-up and the card creation for the
            // order's lines.
            order.Status = OrderStatus.Bill;

            var output = Env.Run(() => Env.Call(plugin, "BeforeDoCheque", ((IOrder)order, (IReadOnlyCollection<IPaymentItem>)order.Payments, Os, View)));

            Assert.Equal(before + 1000, Env.Balance("6301190000000000004"));
            // The created card is stored as c0 and the top-up as r1, each keyed by its line
            // position.
            Assert.Equal(new[] { $"{order.Number},1,c0", $"{order.Number},1,r1" }, Env.Store.GetTransaction(order.Id).MerchantRef.Select(m => m.MerchantRef1).OrderBy(r => r));
            Assert.Contains("<f1>REPLENISHEMENT CARD</f1>", output);
            Assert.Contains("<f1>CREATED CARD</f1>", output);
            // The created card's receipt includes its PIN.
            Assert.Contains("<pair left=\"Card PIN\"", output);
        }

        [Fact]
        public void ACreatedLineItemWithoutACardIsPrintedWithoutANumber()
        {
            // One line item with no card, as the service might answer, is enough to reach the "No
            // card number" text.
            var answer = new CreateOrderAnswer { ProductName = "Gift card", UseToggleCreateDigitalAnswer = new UseToggleCreateDigitalAnswer { CreateOrder = new CreateOrder { LineItems = new List<LineItem> { new LineItem() } } } };

            var receipt = string.Concat(PrintReport.PrintCreatedDigitalCard(new List<CreateOrderAnswer> { answer }, Env.NewOrder()));

            Assert.Contains("<pair left=\"Card\" right=\"No card number\" />", receipt);
        }

        [Fact]
        public void AClosedStornoOrderRefundsTheOrderItStornod()
        {
            var before = Env.Balance(Env.Card);
            var original = Env.NewOrder();
            var payment = Env.Uploader.CreateBalanceAdjustmentPay(original, 3m, Env.Card);
            Env.Store.SaveTransaction(original.Id, payment.ReturnReference, payment.LineItemId);
            var storno = Env.NewOrder();
            storno.Status = OrderStatus.Closed;
            // A closed order that storns the original makes BeforeDoCheque reverse the original's
            // stored debit, restoring the balance.
            storno.StornedOrderId = original.Id;

            Env.Run(() => Env.Call(plugin, "BeforeDoCheque", ((IOrder)storno, (IReadOnlyCollection<IPaymentItem>)storno.Payments, Os, View)));

            Assert.Equal(before, Env.Balance(Env.Card));
        }

        [Fact]
        public void ACardLineOfQuantityTwoIsRefusedBeforeTheBillAndThePayment()
        {
            var line = Env.CardLine($"Sale card {Env.Card}", 25m, 50m);
            // Amount 2 breaks the one-card-per-line rule. Both the bill and the move to the
            // payment screen raise a popup and throw OperationCanceledException.
            line.Amount = 2;
            var order = Env.NewOrder(line);

            var bill = Env.Run(() => Assert.Throws<OperationCanceledException>(() => Env.Call(plugin, "BeforeOrderBill", ((IOrder)order, (IUser)null, Os, View))));
            var payment = Env.Run(() => Assert.Throws<OperationCanceledException>(() => Env.Call(plugin, "NavigatingToPaymentScreen", ((IOrder)order, (IPointOfSale)null, Os, View, (INavigatingToPaymentScreenOperationContext)null))));

            Assert.Contains($"[POPUP] Error: The number of Sale card {Env.Card} can only be equal to 1.", bill);
            Assert.Contains("[POPUP] Error: The number of", payment);
        }

        [Fact]
        public void TheCultureFollowsTheFronts()
        {
            // The first argument sets CurrentCulture and the second CurrentUICulture.
            Env.Call(plugin, "ReinitializeCulture", new CultureInfo("de-DE"), new CultureInfo("fr-FR"));

            Assert.Equal("de-DE", CultureInfo.CurrentCulture.Name);
            Assert.Equal("fr-FR", CultureInfo.CurrentUICulture.Name);
            // Passing null resets CurrentCulture to the invariant culture.
            Env.Call(plugin, "ReinitializeCulture", null, null);
            Assert.Equal(CultureInfo.InvariantCulture, CultureInfo.CurrentCulture);
        }
    }
}
