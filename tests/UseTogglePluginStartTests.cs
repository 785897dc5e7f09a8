/*
 * Starts the plugin through Env.Start, which returns a disposable handle as Item1 and the plugin
 * as Item2. The tests check what start does: it creates the local store file, logs in once and
 * warns that the module is unlicensed. Configuration problems surface as front messages or a
 * registration exception. Settings changed by a test are put back in finally blocks.
 */
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor;
using Brarovo.Front.Api.UseTogglePlugin.Properties;
using Xunit;

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    public class UseTogglePluginStartTests
    {
        [Fact]
        public void StartCreatesTheStoreLogsInAndEndsInTheRestrictedMode()
        {
            var logins = Env.Service.Operations.Count(operation => operation == "loginUser");

            // Disposing the handle stops the started plugin, so only start-up output is captured.
            var output = Env.Run(() => Env.Start().Item1.Dispose());

            Assert.True(File.Exists(Path.Combine(Env.Terminal.DataStorageDirectoryPath, "ut_sales_005.sdf")));
            Assert.Equal(logins + 1, Env.Service.Operations.Count(operation => operation == "loginUser"));
            // The unlicensed warning is the only notice expected, with no message or error lines.
            Assert.Contains("[WARN] Module 21044718 is not licensed.", output);
            Assert.DoesNotContain("[MESSAGE]", output);
            Assert.DoesNotContain("[ERROR]", output);
        }

        [Fact]
        public void AMissingOrClosedPricedCardProductGivesTheFrontAnErrorMessage()
        {
            Settings.Default["ToggleProductNumber"] = "404";
            // A product number missing from the back office gives a front message instead of
            // stopping start.
            Assert.Contains("[MESSAGE] UseToggle: Number 404 not found in back office.", Env.Run(() => Env.Start()));

            var product = Env.Terminal.Products.Single();
            // The card product must allow an open price, because card lines carry their amount as
            // an open price.
            product.CanSetOpenPrice = false;
            try
            {
                Assert.Contains("[MESSAGE] UseToggle: Product Gift card (9001) The open price setting must be enabled.", Env.Run(() => Env.Start()));
            }
            finally
            {
                product.CanSetOpenPrice = true;
            }
        }

        [Fact]
        public void AnEmptySiteReferenceStopsTheStart()
        {
            Settings.Default["ToggleSiteReference"] = "";
            try
            {
                // An empty site reference makes start throw PaymentSystemRegistrationException.
                Env.Run(() => Assert.Throws<PaymentSystemRegistrationException>(() => Env.Start()));
            }
            finally
            {
                Env.ApplySettings();
            }
        }

        [Fact]
        public void BackToOrderEditingReversesTheCardPaymentsAndDeletesTheirItems()
        {
            var (front, _) = Env.Start();
            var order = Env.NewOrder(Env.CardLine("Sale card digital", 30m, 30m));
            var before = Env.Balance(Env.Card);
            var payment = Env.Uploader.CreateBalanceAdjustmentPay(order, 5m, Env.Card);
            Env.Store.SaveTransaction(order.Id, payment.ReturnReference, payment.LineItemId);
            order.PaymentList.Add(new PaymentItem { Sum = 4m, Type = UseTogglePaymentProcessor.paymentType });
            // The card debit of 5 is split across a card payment of 4 and a discount payment of 1.
            order.PaymentList.Add(new PaymentItem { Sum = 1m, Type = UseToggleDiscountProcessor.paymentType });
            Assert.Equal(before - 500, Env.Balance(Env.Card));

            // Returning to order editing reverses the debit, removes both payments and marks the
            // stored entry refunded.
            Env.Run(() => front.ShowOrderEditScreen(order));

            Assert.Equal(before, Env.Balance(Env.Card));
            Assert.Empty(order.Payments);
            Assert.True(Env.Store.GetTransaction(order.Id).MerchantRef.Single().IsRefunded);
        }
    }
}
