/*
 * Tests the local order store. SaveTransaction creates an OrdersSale row for an order on first use
 * and appends merchant-reference entries afterwards. UpdateTransaction attaches payment and
 * discount transaction ids, GetTransaction and GetTransactionRef look rows up, and MarkAsRefunded
 * and DeleteTransaction retire them. Each test uses a fresh Guid as its order id, so rows left on
 * the shared store by other tests never match.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using Xunit;

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    public class OrdersDataTests
    {
        [Fact]
        public void SaveTransactionCreatesTheOrderRowThenAppends()
        {
            var orderId = Guid.NewGuid();
            Env.Store.SaveTransaction(orderId, "1,1,p1", 11);
            // A second save for the same order adds an entry to the existing row. One OrdersSale
            // row ends up holding line items 11 and 12.
            Env.Store.SaveTransaction(orderId, "1,1,r1", 12);

            var sale = Env.Store.GetTransaction(orderId);
            Assert.Equal(new long[] { 11, 12 }, sale.MerchantRef.OrderBy(m => m.Id).Select(m => m.LineItemId));
            Assert.Single(Env.Store.OrdersSale.Where(o => o.OrderId == orderId));
        }

        [Fact]
        public void GetTransactionLooksUpByTransactionIdsWithPaymentFirst()
        {
            var orderId = Guid.NewGuid();
            Guid payment = Guid.NewGuid(), discount = Guid.NewGuid();
            Env.Store.SaveTransaction(orderId, "2,1,p1", 21);
            Env.Store.UpdateTransaction(orderId, transactionIdP: payment);
            // This second call passes a new payment id together with a discount id. The lookups
            // below show the first payment id still finds the row afterwards.
            Env.Store.UpdateTransaction(orderId, transactionIdP: Guid.NewGuid(), transactionIdD: discount);

            Assert.NotNull(Env.Store.GetTransaction(orderId, payment));
            // With a null payment id, the lookup falls back to the discount id.
            Assert.NotNull(Env.Store.GetTransaction(orderId, null, discount));
            // A payment id that matches nothing gives null even when the discount id matches, so
            // the payment id is tried first and decides alone.
            Assert.Null(Env.Store.GetTransaction(orderId, Guid.NewGuid(), discount));
            Assert.Null(Env.Store.GetTransaction(Guid.NewGuid()));
        }

        [Fact]
        public void UpdateTransactionOfAnUnknownOrderFails()
        {
            // Updating an order with no saved row throws a plain Exception with the message
            // "Database Error".
            Assert.Equal("Database Error", Assert.Throws<Exception>(() => Env.Store.UpdateTransaction(Guid.NewGuid(), Guid.NewGuid())).Message);
        }

        [Fact]
        public void GetTransactionRefMissesARefundedEntry()
        {
            var orderId = Guid.NewGuid();
            Env.Store.SaveTransaction(orderId, "3,1,p1", 31);
            Assert.Equal(31, Env.Store.GetTransactionRef(orderId, "3,1,p1", 31).LineItemId);
            // Reference matching is case-sensitive: "P1" misses the stored "p1".
            Assert.Null(Env.Store.GetTransactionRef(orderId, "3,1,P1", 31));

            Env.Store.MarkAsRefunded(31);
            // Once its line item is marked refunded, the entry is no longer returned by
            // GetTransactionRef.
            Assert.Null(Env.Store.GetTransactionRef(orderId, "3,1,p1", 31));
        }

        [Fact]
        public void DeleteTransactionTakesTheOrdersEntriesWithIt()
        {
            var orderId = Guid.NewGuid();
            Guid payment = Guid.NewGuid(), discount = Guid.NewGuid();
            Env.Store.SaveTransaction(orderId, "5,1,p1", 51);
            Env.Store.UpdateTransaction(orderId, transactionIdP: payment);
            Env.Store.UpdateTransaction(orderId, transactionIdD: discount);
            // The row id is read before deleting so that leftover entries can be searched for
            // afterwards.
            var id = Env.Store.GetTransaction(orderId).Id;

            Env.Store.DeleteTransaction(orderId, payment, discount);

            Assert.Null(Env.Store.GetTransaction(orderId));
            // Deleting the order row also removes every merchant-reference entry pointing at it.
            Assert.Empty(Env.Store.MerchantRef.Where(m => m.Id_OrdersSale == id));
        }

        [Fact]
        public void TheFileOpenedAgainHoldsTheRows()
        {
            var orderId = Guid.NewGuid();
            Env.Store.SaveTransaction(orderId, "4,1,p1", 41);

            // The data directory holds exactly one .sdf file, the store Env opened.
            var file = Directory.GetFiles(Env.Terminal.DataStorageDirectoryPath, "*.sdf").Single();
            // A second OrdersData on that file sees the saved row and its entry, so
            // SaveTransaction writes through to the file.
            using (var reopened = new OrdersData($"Data Source = \"{file}\""))
            {
                Assert.Equal(41, reopened.OrdersSale.Single(o => o.OrderId == orderId).MerchantRef.Single().LineItemId);
            }
        }
    }
}
