/*
 * Front-end plugin that sells, tops up and spends prepaid cards through a remote service reached
 * via the uploader field. The constructor validates the configured product, parses its price
 * lists, prepares the local database, registers two external payment types and subscribes handlers
 * to host buttons and notifications, all collected in one CompositeDisposable that Dispose
 * releases. Cards enter an order as open-price lines named like "Sale card N" or "Replenish card
 * N"; the regexes recognise these names when the bill is checked, and when the cheque is closed
 * the service is asked to top up or issue cards. Spending goes through the payment-screen button,
 * which records the remote transaction locally so that closing a storno order, or returning to
 * order editing, can refund it. Modal keypad input runs on a WPF dispatcher thread, which the
 * plugin starts itself only if the host has none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using iikoWindowExtension;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.UseTogglePlugin.PaymentProcessor;
using Brarovo.Front.Api.UseTogglePlugin.Properties;
using Brarovo.Front.Api.UseTogglePlugin.Reports;
using Brarovo.Front.Api.UseTogglePlugin.Resources;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using Brarovo.Front.Api.UseTogglePlugin.Uploader;
using Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Assortment;
using Timer = System.Threading.Timer;

namespace Brarovo.Front.Api.UseTogglePlugin
{
    /// <summary>
    /// Represents plugin entry point.
    /// </summary>
    [PluginLicenseModuleId(21044718)]
    public sealed class UseTogglePlugin : IFrontPlugin
    {
        /// <summary>
        /// Static field reset to null each time the plugin is constructed; nothing else in this
        /// class reads or writes it.
        /// </summary>
        public static ToggleAdditionalData ToRemove;

        #region Properties

        /// <summary>
        /// Gets or sets the product.
        /// </summary>
        private IProduct toggleProduct { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="UseTogglePlugin"/> class.
        /// </summary>
        public UseTogglePlugin()
        {
            ToRemove = null;
            // Finds the product whose Number equals the configured setting, taking the first
            // match. AddToggleCardToOrder adds this product to orders as card lines, and
            // CheckToggleCardAmount filters order lines on it.
            toggleProduct = PluginContext.Operations.GetAllProducts().FirstOrDefault(p => p.Number.Equals(Settings.Default.ToggleProductNumber));
            // A missing product only posts an error message. Construction continues and both price
            // lists stay empty.
            if (toggleProduct == null)
            {
                PluginContext.Operations.AddErrorMessage(string.Format(Resources.Language.UseTogglePlugin_Number0NotFoundInBackOffice, Settings.Default.ToggleProductNumber), PluginHelpers.FrontName);
            }
            else
            {
                // Card lines are sold at a chosen price, so the product must allow an open price,
                // and its foreign description carries the price lists, one setting per line. Any
                // failure here is reported as a host error naming the product, including a price
                // that no parse variant in GetPriceList accepts. The lists then stay empty, so the
                // amount menus offer at most the open-price entry.
                try
                {
                    if (!toggleProduct.CanSetOpenPrice) throw new Exception(Resources.Language.UseTogglePlugin_TheOpenPriceSettingMustBeEnabled);
                    if (string.IsNullOrEmpty(toggleProduct.DescriptionForeign)) throw new Exception(Resources.Language.UseTogglePlugin_DescriptionForeignIsNotPopulatedWithSettings);
                    var param = toggleProduct.DescriptionForeign.Split('\n').ToList();
                    replenishPrices = GetPriceList("replenishPrices", param);
                    salePrices = GetPriceList("salePrices", param);
                }
                catch (Exception e)
                {
                    var text = $"Product {toggleProduct.Name} ({toggleProduct.Number})";
                    PluginContext.Operations.AddErrorMessage($"{text} {e.Message}", PluginHelpers.FrontName);
                }
            }

            // Both the current thread and new threads take the host terminal culture. Here this
            // thread's UI culture is set to Culture too; ReinitializeCulture below replaces it
            // with the host UICulture.
            var culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;

            // Local database setup runs here, before any subscription exists, so no handler can
            // fire before it.
            SQLCompact.SQL40.Initialize();
            OrdersData.CreateDB();

            // An empty site reference is fatal. The exception is thrown outside the try below, so
            // construction fails instead of logging a warning.
            if (string.IsNullOrEmpty(Settings.Default.ToggleSiteReference))
            {
                const string message = "UseToggle configuration parameters ToggleSiteReference can't be empty.";
                PluginContext.Operations.AddErrorMessage(message, UseTogglePaymentProcessor.name);
                throw new PaymentSystemRegistrationException(message);
            }

            // One uploader is shared by both payment processors and by every handler here. It is
            // also added to subscriptions, so Dispose releases it together with the registrations.
            uploader = new GraphQLUploader();

            subscriptions = new CompositeDisposable();
            useTogglePayment = new UseTogglePaymentProcessor(uploader);
            useToggleDiscount = new UseToggleDiscountProcessor(uploader);

            ReinitializeCulture();

            // Each registration returns a disposable that goes into subscriptions. If a license or
            // registration exception interrupts the sequence, only a warning is logged. The
            // registrations already added stay active until Dispose, the remaining ones are
            // skipped, and InitializeUiDispatcher is not reached.
            try
            {
                // Returning to the order edit screen refunds recorded card transactions in
                // ScreenChangedSubscribe.
                subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChangedSubscribe));

                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(useTogglePayment));
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(useToggleDiscount));

                subscriptions.Add(uploader);

                //Кнопка в меню оплаты чека.
                subscriptions.Add(PluginContext.Operations.AddButtonToPaymentScreen(PluginHelpers.FrontName, false, true, AddButtonToPaymentScreen, PluginHelpers.LogoIcon).Item2);

                //Кнопка в меню редактирования заказа.
                subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen("UseToggle", ButtonToOrderEditScreen, PluginHelpers.LogoIcon));

                //Кнопка в меню плагинов.
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(PluginHelpers.FrontName, AddButtonToPluginsMenu));

                //Проверка перед проведением оплаты.
                subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));

                //Проверка перед просмотром счета.
                subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));

                //Проверка перед закрытием счета.
                subscriptions.Add(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));

                //Смена языка.
                subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(x => ReinitializeCulture(x.Item1, x.Item2)));

                //Сканирование штрих-кода.
                subscriptions.Add(PluginContext.Notifications.OrderEditBarcodeScanned.Subscribe(OrderEditBarcodeScanned));

                //Чтение карты.
                subscriptions.Add(PluginContext.Notifications.OrderEditCardSlided.Subscribe(OrderEditCardSlided));

                // Runs last, only after every subscription succeeded. The keypad dialogs need
                // Application.Current, which this provides when the host has no WPF application.
                InitializeUiDispatcher();
            }
            catch (LicenseRestrictionException e)
            {
                PluginContext.Log.Warn(e.Message);
                return;
            }
            catch (PaymentSystemRegistrationException e)
            {
                PluginContext.Log.Warn($"Payment system '{useTogglePayment.PaymentSystemKey}': '{useTogglePayment.PaymentSystemName}' or '{useToggleDiscount.PaymentSystemKey}': '{useToggleDiscount.PaymentSystemName}' wasn't registered. Reason: {e.Message}");
                return;
            }

            PluginContext.Log.Info($"Payment system '{useTogglePayment.PaymentSystemKey}': '{useTogglePayment.PaymentSystemName}' was successfully registered on server.");
            PluginContext.Log.Info($"Payment system '{useToggleDiscount.PaymentSystemKey}': '{useToggleDiscount.PaymentSystemName}' was successfully registered on server.");
        }

        #region private

        /// <summary>
        /// Gets or sets plugin subscriptions.
        /// </summary>
        private readonly CompositeDisposable subscriptions;
        
        /// <summary>
        /// Получает или задает отправителя.
        /// </summary>
        private readonly GraphQLUploader uploader;

        /// <summary>
        /// Get or set UseToggle payment processor.
        /// </summary>
        private readonly UseTogglePaymentProcessor useTogglePayment;

        /// <summary>
        /// Get or set UseToggle discount processor.
        /// </summary>
        private readonly UseToggleDiscountProcessor useToggleDiscount;

        /// <summary>
        /// Обработка нажатия кнопки при оплате.
        /// </summary>
        /// <param name="obj"></param>
        private void AddButtonToPaymentScreen((IOrder, IOperationService, IViewManager, (Guid, string, bool, string)) obj)
        {
            // The card reader helper returns a card number and an error text. Only an empty number
            // together with a non-empty error stops here.
            var cardData = PluginHelpers.ReadUseToggleCard(obj.Item3);
            var cardNumber = cardData.Item1;
            var errorMessage = cardData.Item2;
            if (string.IsNullOrEmpty(cardNumber) && !string.IsNullOrEmpty(errorMessage))
            {
                obj.Item3.ShowErrorPopup(errorMessage);
                return;
            }

            // A null result from the balance lookup means the service does not know the card.
            var card = uploader.GetBalance(cardNumber);
            if (card == null)
            {
                var errorText = string.Format(Language.Card0NotFound, cardNumber);
                PluginContext.Log.Error($"{nameof(AddButtonToPaymentScreen)} :: {errorText}");
                obj.Item3.ShowErrorPopup(errorText);
                return;
            }

            PluginContext.Log.Info($"{nameof(AddButtonToPaymentScreen)} :: Card {cardNumber} found.");

            // Balance is in minor units, as the division by 100 below shows. A zero balance is
            // refused as well.
            if (card.Balance <= 0)
            {
                var errorText = string.Format(Language.Card0HasNegativeBalance, cardNumber);
                PluginContext.Log.Error($"{nameof(AddButtonToPaymentScreen)} :: {errorText}");
                obj.Item3.ShowErrorPopup(errorText);
                return;
            }

            // A card without an expiry time is accepted; one whose expiry is now or earlier is
            // refused.
            if (card.ExpiryTime.HasValue)
            {
                if (card.ExpiryTime.Value <= DateTimeOffset.Now)
                {
                    var errorText = string.Format(Language.Card0HasExpiriedUseOtherCard, cardNumber);
                    PluginContext.Log.Error($"{nameof(AddButtonToPaymentScreen)} :: {errorText}");
                    obj.Item3.ShowErrorPopup(errorText);
                    return;
                }
            }

            // The remaining amount is the order total minus the payments already on it. A missing
            // payment list counts as zero. A remainder of zero or less means there is nothing left
            // to pay.
            var price = obj.Item1.ResultSum - (obj.Item1.Payments?.Sum(s => s.Sum) ?? decimal.Zero);
            if (price <= decimal.Zero)
            {
                obj.Item3.ShowOkPopup(PluginHelpers.FrontName, Language.AddButtonToPaymentScreen_TheOrderHasEnoughMoneyToPay);
                return;
            }

            PluginContext.Log.Info($"{nameof(AddButtonToPaymentScreen)} ::  External window started.");

            var cts = new CancellationTokenSource();

            KeypadWindow wnd = null;
            // The keypad prompt's upper bound is the smaller of the remaining amount and the
            // balance in currency units. With 30.00 left and a balance of 2500, the prompt shows
            // 25.00.
            var val = Math.Min(price, (decimal)card.Balance / 100);
            // The dialog is shown synchronously on the WPF dispatcher thread through Invoke. Wait
            // blocks this handler until the window closes, so wnd is set before it is read below.
            var p = new Task(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        wnd = new KeypadWindow(string.Format(Language.EnterAmountNotMoreThan000, val), false, 9);
                        wnd.ShowDialog();
                        cts.Cancel(); // закрыть окно, ввод закончен
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.Message, ex);
                    }
                });
            });

            p.Start();
            p.Wait();

            // The entered value is capped by the remaining amount only, and a missing window
            // yields zero. Entering 40 with 30.00 remaining gives 30.
            price = Math.Min(wnd?.Result.StrToDecimal() ?? decimal.Zero, price);

            // A zero amount is refused with an informational popup, and nothing is charged.
            if (price == decimal.Zero)
            {
                obj.Item3.ShowOkPopup(PluginHelpers.FrontName, Language.TheWriteOffAmountCannotBeEqualTo0, null);
                return;
            }

            PluginContext.Log.Info($"{nameof(AddButtonToPaymentScreen)} ::  External window finished.");

            // The final cap is the card balance. 30.00 becomes 3000 minor units, limited to a
            // balance of 2500, so 25.00 is requested. The cast to long drops any fraction below
            // one minor unit.
            var minorUnits = Math.Min((long)(price * 100), card.Balance);

            // The service returns the charge split into Tender and Discount, which are negative
            // minor-unit amounts when present. Null means the charge failed, and nothing is added
            // to the order.
            var payment = uploader.CreateBalanceAdjustmentPay(obj.Item1, decimal.Round(minorUnits / 100m, 2), cardNumber);
            if (payment == null)
            {
                PluginContext.Log.Error($"Pay :: {Language.PaymentOperationFailed}");
                obj.Item3.ShowErrorPopup(Language.PaymentOperationFailed);
                return;
            }

            // The order is reloaded by id so that payment items added by an earlier press are
            // found. The first item of each plugin payment type is reused, and its sum grows with
            // each further charge.
            var tPaymentItem = obj.Item2.TryGetOrderById(obj.Item1.Id)?.Payments?.FirstOrDefault(item => item.Type.Id == UseTogglePaymentProcessor.paymentType.Id);

            var dPaymentItem = obj.Item2.TryGetOrderById(obj.Item1.Id)?.Payments?.FirstOrDefault(item => item.Type.Id == UseToggleDiscountProcessor.paymentType.Id);

            // Set only when a new payment item is created; otherwise the existing item is edited.
            INewPaymentItemStub newTPayItem = null;
            INewPaymentItemStub newDPayItem = null;

            try
            {
                // Each part is committed in its own edit session. The sum is the negated tender in
                // currency units plus the existing item's sum: a Tender of -2500 with an existing
                // 10.00 item sets that item to 35.00.
                if (payment.Tender < 0)
                {
                    var session = obj.Item2.CreateEditSession();

                    var sum = decimal.Negate(decimal.Round(payment.Tender / 100m, 2));
                    if (tPaymentItem == null) newTPayItem = session.AddExternalPaymentItem(sum, false, null, null, UseTogglePaymentProcessor.paymentType, obj.Item2.TryGetOrderById(obj.Item1.Id));
                    else sum += tPaymentItem.Sum;

                    // The custom data carries the remote line item and return reference that
                    // identify this charge for reversal. PaymentId and DiscountId hold the ids of
                    // the items that existed before this press, or Guid.Empty when none existed.
                    var data = JsonConvert.SerializeObject(new ToggleAdditionalData
                    {
                        LineItemId = payment.LineItemId,
                        MerchantRef = payment.ReturnReference,
                        Sum = sum,
                        PaymentId = tPaymentItem?.Id ?? Guid.Empty,
                        DiscountId = dPaymentItem?.Id ?? Guid.Empty
                    });
                    PluginContext.Log.Debug(tPaymentItem);
                    // The target is the new stub or the existing item. Its amount, tendered and
                    // result sums are all set to the same total.
                    session.ChangeExternalPaymentItemCustomData(data, newTPayItem ?? (IPaymentItemStub)tPaymentItem, obj.Item2.TryGetOrderById(obj.Item1.Id));
                    session.ChangePaymentItemSum(sum, sum, sum, newTPayItem ?? (IPaymentItemStub)tPaymentItem, obj.Item2.TryGetOrderById(obj.Item1.Id));
                    if (session.HasChanges) obj.Item2.SubmitChanges(session, obj.Item2.GetCredentials());
                }

                // The same steps as for the tender, applied to the discount part and the discount
                // payment type.
                if (payment.Discount < 0)
                {
                    var session = obj.Item2.CreateEditSession();

                    var sum = decimal.Negate(decimal.Round(payment.Discount / 100m, 2));
                    if (dPaymentItem == null) newDPayItem = session.AddExternalPaymentItem(sum, false, null, null, UseToggleDiscountProcessor.paymentType, obj.Item2.TryGetOrderById(obj.Item1.Id));
                    else sum += dPaymentItem.Sum;

                    var data = JsonConvert.SerializeObject(new ToggleAdditionalData
                    {
                        LineItemId = payment.LineItemId,
                        MerchantRef = payment.ReturnReference,
                        Sum = sum,
                        PaymentId = tPaymentItem?.Id ?? Guid.Empty,
                        DiscountId = dPaymentItem?.Id ?? Guid.Empty
                    });
                    PluginContext.Log.Debug(dPaymentItem);
                    session.ChangeExternalPaymentItemCustomData(data, newDPayItem ?? (IPaymentItemStub)dPaymentItem, obj.Item2.TryGetOrderById(obj.Item1.Id));
                    session.ChangePaymentItemSum(sum, sum, sum, newDPayItem ?? (IPaymentItemStub)dPaymentItem, obj.Item2.TryGetOrderById(obj.Item1.Id));
                    if (session.HasChanges) obj.Item2.SubmitChanges(session, obj.Item2.GetCredentials());
                }
            }
            catch (Exception ex)
            {
                // If any order change fails, the remote charge is reversed. Only when the reversal
                // succeeds are the pre-existing plugin payment items deleted and a popup shown. In
                // both outcomes the failure is rethrown as PaymentActionFailedException, so the
                // transaction is not saved below.
                PluginContext.Log.Error(ex.Message, ex);
                PluginContext.Log.Error($"{nameof(AddButtonToPaymentScreen)} :: Canceling operation...");
                if (uploader.CreateReversal(payment.LineItemId, payment.ReturnReference))
                {
                    if (tPaymentItem != null) obj.Item2.DeletePaymentItem(tPaymentItem, obj.Item2.TryGetOrderById(obj.Item1.Id), obj.Item2.GetCredentials());
                    if (dPaymentItem != null) obj.Item2.DeletePaymentItem(dPaymentItem, obj.Item2.TryGetOrderById(obj.Item1.Id), obj.Item2.GetCredentials());
                    obj.Item3.ShowErrorPopup($"{PluginHelpers.FrontName}\n{ex.Message}");
                    PluginContext.Log.Error($"{nameof(AddButtonToPaymentScreen)} :: Canceling operation completed.");
                }
                throw new PaymentActionFailedException(ex.Message);
            }

            // Stores the order id, return reference and line item locally. BeforeDoCheque and
            // ScreenChangedSubscribe look them up to refund this charge.
            PluginHelpers.OrdersData.SaveTransaction(obj.Item1.Id, payment.ReturnReference, payment.LineItemId);

            // Each charge appends a bracketed entry of card reference, tender and discount as
            // positive minor units. The trailing comma is trimmed at once, so entries end up
            // adjacent: an existing "[A;1000;0]" becomes "[A;1000;0][B;2500;0]".
            var cardExternalData = obj.Item2.TryGetOrderExternalDataByKey(obj.Item2.TryGetOrderById(obj.Item1.Id), PluginHelpers.FrontName);
            cardExternalData += $"[{payment.CardReference};{-payment.Tender};{-payment.Discount}],";
            cardExternalData = cardExternalData.TrimEnd(',');
            obj.Item2.AddOrderExternalData("UseToggle", cardExternalData ?? "", true, obj.Item2.TryGetOrderById(obj.Item1.Id), obj.Item2.GetCredentials());
        }

        /// <summary>
        /// Обработка нажатия на кнопку "UseToggle" в списке кнопок на левой панели меню плагинов.
        /// </summary>
        /// <param name="obj"></param>
        private void AddButtonToPluginsMenu((IViewManager, IReceiptPrinter) obj)
        {
            // The chooser lists UseToggleMenu.OrderEditScreenMenu with labels from
            // menuSelectPluginMenu. A dismissed chooser returns null and nothing happens.
            var num = obj.Item1.ShowChooserPopup(Language.SelectMenu, UseToggleMenu.OrderEditScreenMenu, menuSelectPluginMenu);
            if (num == null) return;

            //Проверка баланса карты.
            if (num.Id == (int)UseToggleMenu.OrderPluginsMenu.CheckCardBalance)
            {
                // The lookup runs only with a card number and no error text. Every other
                // combination shows the error text instead.
                var cardData = PluginHelpers.ReadUseToggleCard(obj.Item1);
                var cardNumber = cardData.Item1;
                var errorMessage = cardData.Item2;
                if (!string.IsNullOrEmpty(cardNumber) && string.IsNullOrEmpty(errorMessage))
                {
                    var card = uploader.GetBalance(cardNumber);

                    if (card == null)
                    {
                        var errorText = string.Format(Language.Card0NotFound, cardNumber);
                        PluginContext.Log.Error($"{nameof(AddButtonToPluginsMenu)} :: {errorText}");
                        obj.Item1.ShowErrorPopup(errorText);
                        return;
                    }

                    // The balance is printed as a document through the host, not shown on screen.
                    var doc = PrintReport.PrintBalance(card);
                    PrintReport.PrintToggleDocument(PluginContext.Operations, Language.Balance, doc);
                }
                else
                {
                    obj.Item1.ShowErrorPopup(errorMessage);
                }
            }
        }

        /// <summary>
        /// Проверка перед нажатием "Закрыть счет".
        /// </summary>
        /// <param name="obj"></param>
        private void BeforeDoCheque((IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager) obj)
        {
            PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {obj.Item1.Status} started.");

            // New and Bill orders are being sold, so pending card lines are processed. Closed
            // orders are being reversed, so recorded charges are refunded. Any other status does
            // nothing.
            var isSale = obj.Item1.Status == OrderStatus.Bill || obj.Item1.Status == OrderStatus.New;

            // Every failure is only logged and not rethrown, so closing the cheque goes ahead even
            // when a service call fails.
            try
            {
                if (isSale)
                {
                    obj.Item4.ChangeProgressBarMessage(Language.PrintUseToggleInformationNPleaseWait);

                    // Lines named "Replenish card N" are topped up on the service, and a receipt
                    // with the results is printed.
                    var replenishCards = GetReplenishmentCards(obj.Item1);

                    if (replenishCards != null && replenishCards.Any())
                    {
                        var topUps = uploader.CreateBalanceAdjustmentTopUp(obj.Item1, replenishCards);
                        var doc = PrintReport.PrintReplenishmentCard(topUps, obj.Item1);
                        PrintReport.PrintToggleDocument(PluginContext.Operations, Language.REPLENISHEMENTCARD, doc);
                    }

                    // Lines named "Sale card N" or "Sale card digital" become new cards. A receipt
                    // is printed only when the service returns created orders.
                    var newCards = GetToggleNewCard(obj.Item1);

                    if (newCards.Any())
                    {
                        var orders = uploader.CreateOrder(obj.Item1, newCards);
                        if (orders != null && orders.Any())
                        {
                            var doc = PrintReport.PrintCreatedDigitalCard(orders, obj.Item1);
                            PrintReport.PrintToggleDocument(PluginContext.Operations, Language.CREATEDCARD, doc);
                        }
                    }
                }
                else if (obj.Item1.Status == OrderStatus.Closed)
                {
                    // The order is reloaded to read StornedOrderId. A storno order refunds the
                    // charges recorded under the order it reverses; any other closed order refunds
                    // the charges recorded under its own id.
                    var order = obj.Item3.TryGetOrderById(obj.Item1.Id);
                    if (order != null)
                    {
                        if (order.StornedOrderId != null)
                        {
                            PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {order.Status} StornedOrderId = {order.StornedOrderId}.");
                            var data = PluginHelpers.OrdersData.GetTransaction(order.StornedOrderId.Value);
                            if (data.MerchantRef.Any())
                            {
                                obj.Item4.ChangeProgressBarMessage(Language.BeforeDoCheque_ReturnTogglePayments);
                                PluginHelpers.RefundAll(uploader, data);
                            }
                        }
                        else
                        {
                            PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {order.Status} StornedOrderId not found.");
                            var data = PluginHelpers.OrdersData.GetTransaction(order.Id);
                            if (data != null)
                            {
                                PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {order.Status} find in DB by OrderId = {order.Id}.");
                                obj.Item4.ChangeProgressBarMessage(Language.BeforeDoCheque_ReturnTogglePayments);
                                PluginHelpers.RefundAll(uploader, data);
                            }
                            else PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {order.Status} not found in DB by OrderId = {order.Id} too.");
                        }
                    }
                    else PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {obj.Item1.Id} not found.");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{nameof(BeforeDoCheque)} :: {obj.Item1.Status} failed.", ex);
            }

            PluginContext.Log.Info($"{nameof(BeforeDoCheque)} :: {obj.Item1.Status} finished.");
        }

        /// <summary>
        /// Проверка перед просмотром счета.
        /// </summary>
        /// <param name="obj"></param>
        private void BeforeOrderBill((IOrder, IUser, IOperationService, IViewManager) obj)
        {
            // Runs the quantity check before the bill is shown. Its message is displayed and the
            // exception rethrown, so the caller sees the failure.
            try
            {
                CheckToggleCardAmount(obj.Item1);
            }
            catch (Exception ex)
            {
                obj.Item4.ShowErrorPopup(ex.Message);
                throw;
            }
        }

       /// <summary>
       /// Поиск карт для пополнения.
       /// </summary>
       /// <param name="order"></param>
       /// <returns></returns>
        private IEnumerable<IOrderProductItem> GetReplenishmentCards(IOrder order)
        {
            // Selects non-deleted product lines whose custom name matches the replenish pattern,
            // whatever product they are; the Select to null followed by Where acts as a filter.
            // The sequence is lazy and is evaluated each time it is enumerated, starting with the
            // Any check in BeforeDoCheque.
            return order.Items.OfType<IOrderProductItem>()
                .Where(product => !product.Deleted)
                .Select(item =>
                {
                    if (string.IsNullOrEmpty(item.ProductCustomName)) return null;
                    if (!patternReplenishMatching.IsMatch(item.ProductCustomName)) return null;
                    return item;
                }).Where(n => n != null);
        }

        /// <summary>
        /// Поиск новых карт.
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private IEnumerable<IOrderProductItem> GetToggleNewCard(IOrder order)
        {
            // Same filter as GetReplenishmentCards, with the sale pattern, which also accepts the
            // literal digital in place of a number.
            return order.Items.OfType<IOrderProductItem>()
                .Where(product => !product.Deleted)
                .Select(item =>
                {
                    if (string.IsNullOrEmpty(item.ProductCustomName)) return null;
                    if (!patternSaleMatching.IsMatch(item.ProductCustomName)) return null;
                    return item;
                }).Where(n => n != null);
        }

        /// <summary>
        /// Проверка карт на качество.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="methodName"></param>
        private void CheckToggleCardAmount(IOrder order, [CallerMemberName] string methodName = "")
        {
            // Checks only non-deleted lines of the configured product whose custom name matches
            // the sale-or-replenish pattern, and each must have quantity exactly 1. A quantity of
            // 2 on a "Sale card ..." line throws OperationCanceledException naming the line. Names
            // ending in digital do not match patternMatching, so such lines are never checked.
            // methodName receives the calling handler's name for the log lines.
            var orderItems = order.Items;
            var orderedItems = orderItems?.Where(x => !x.Deleted);
            var orderedOrderItems = orderedItems?.OfType<IOrderProductItem>();
            var processedOrderItems = orderedOrderItems?.Where(x => x.Product.Number.Equals(Settings.Default.ToggleProductNumber));
            if (processedOrderItems != null && processedOrderItems.Any())
            {
                PluginContext.Log.Debug(methodName + " :: started.");

                foreach (var processedOrderItem in processedOrderItems)
                {
                    // проверка именования позиций заказа
                    if (string.IsNullOrEmpty(processedOrderItem.ProductCustomName)) continue;
                    if (!patternMatching.IsMatch(processedOrderItem.ProductCustomName)) continue;
                    if (processedOrderItem.Amount != decimal.One)
                    {
                        var message = string.Format(Language.TheNumberOf0CanOnlyBeEqualTo1, processedOrderItem.ProductCustomName);
                        PluginContext.Log.Error($"{methodName} :: {message}");
                        throw new OperationCanceledException(message);
                    }
                }

                PluginContext.Log.Debug(methodName + " :: finished.");
            }
        }

        /// <summary>
        /// Проверка перед переходом на оплату.
        /// </summary>
        /// <param name="obj"></param>
        private void NavigatingToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) obj)
        {
            try
            {
                // The same quantity check as in BeforeOrderBill, here before moving to payment.
                CheckToggleCardAmount(obj.Item1);
            }
            catch (Exception ex)
            {
                obj.Item4.ShowErrorPopup(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Обработка выбора пункта из списка кнопок в меню заказа.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private readonly Func<UseToggleMenu, string> menuSelectPluginMenu = item => item.Name;

        /// <summary>
        /// Список цен пополнения.
        /// </summary>
        List<decimal> replenishPrices = new List<decimal>();

        /// <summary>
        /// Список цен продаж.
        /// </summary>
        List<decimal> salePrices = new List<decimal>();

        /// <summary>
        /// Регулярное выражение по которому определяются позиции заказа для карт UseToggle.
        /// </summary>
        private readonly Regex patternMatching = new Regex(@"^(Sale|Replenish)( card )(63011900\d{11,11})$");
        
        /// <summary>
        /// Регулярное выражение по которому определяются позиции заказа для карт UseToggle пополнения.
        /// </summary>
        private readonly Regex patternReplenishMatching = new Regex(@"^Replenish card (63011900\d{11,11})$");

        /// <summary>
        /// Регулярное выражение по которому определяются позиции заказа для новых карт UseToggle.
        /// </summary>
        private readonly Regex patternSaleMatching = new Regex(@"^Sale card (63011900\d{11,11}|digital)$");

        /// <summary>
        /// Обработка выбора пункта из списка кнопок в меню торговых операций.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private readonly Func<ToggleSaleMenu, string> menuSaleFunc = item => item.Name;

        /// <summary>
        /// Обработка смены экрана: отмена оплат UseToggle при возврате к редактированию заказа.
        /// </summary>
        /// <param name="screen"></param>
        private void ScreenChangedSubscribe(IScreen screen)
        {
            // Fires on every screen change, but only the order edit screen is handled, through a
            // callback that edits the current order.
            if (screen is IOrderEditScreen)
            {
                PluginContext.Operations.TryEditCurrentOrder(obj =>
                {
                    // Refunds happen only for orders with a stored transaction. The remote refund
                    // runs first; if it throws, the catch logs it and the plugin payment items
                    // stay on the order.
                    var data = PluginHelpers.OrdersData.GetTransaction(obj.Item1.Id);
                    if (data != null)
                    {
                        try
                        {
                            PluginHelpers.RefundAll(uploader, data);

                            PluginContext.Log.Info("TryEditCurrentOrder :: Canceling operation...");
                            // Deletes every item of both plugin payment types, loading the order
                            // afresh for each deletion.
                            var toggles = obj.Item1.Payments.Where(x => x.Type.Id == UseTogglePaymentProcessor.paymentType.Id);
                            var discounts = obj.Item1.Payments.Where(x => x.Type.Id == UseToggleDiscountProcessor.paymentType.Id);
                            if (toggles.Any())
                            {
                                foreach (var toggle in toggles) obj.Item2.DeleteExternalPaymentItem(toggle, obj.Item2.GetOrderById(obj.Item1.Id), obj.Item2.GetCredentials());
                                PluginContext.Log.Info("TryEditCurrentOrder :: Canceled payments completed.");
                            }

                            if (discounts.Any())
                            {
                                foreach (var discount in discounts) obj.Item2.DeleteExternalPaymentItem(discount, obj.Item2.GetOrderById(obj.Item1.Id), obj.Item2.GetCredentials());
                                PluginContext.Log.Info("TryEditCurrentOrder :: Canceled discounts completed.");
                            }

                            PluginContext.Log.Info("TryEditCurrentOrder :: Canceled operation completed.");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"TryEditCurrentOrder :: {ex.Message}", ex);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Получить список цен из параметра.
        /// </summary>
        /// <param name="priceName"></param>
        /// <param name="paramList"></param>
        /// <returns></returns>
        private List<decimal> GetPriceList(string priceName, List<string> paramList)
        {
            // Picks the first parameter line that starts, case-insensitively, with the name
            // followed by '='. If no line does, it throws, and the constructor reports the error.
            // Only the text between the first and second '=' is read.
            var priceString = paramList.FirstOrDefault(r => r.ToUpper().StartsWith(priceName.ToUpper() + "=")) ?? throw new Exception(string.Format(Language.GetPriceList_DescriptionForeignNotSetTo0, priceName));
            var priceList = new List<decimal>();
            // Values are separated by ';'. Each is parsed with the current culture, then with dots
            // turned into commas, then with commas turned into dots; if the last attempt fails,
            // its FormatException propagates. An empty value, as after a trailing ';', fails all
            // three.
            foreach (var price in priceString.Split('=')[1].Split(';'))
            {
                var prc = decimal.Zero;
                try
                {
                    prc = decimal.Parse(price);
                }
                catch (FormatException)
                {
                    try
                    {
                        prc = decimal.Parse(price.Replace(".", ","));
                    }
                    catch (FormatException)
                    {
                        prc = decimal.Parse(price.Replace(",", "."));
                    }
                }

                priceList.Add(prc);
            }

            // Sorted ascending, so the amount menu lists prices from lowest to highest:
            // "salePrices=50;10;20" gives 10, 20, 50.
            priceList = priceList.OrderBy(x => x).ToList();
            return priceList;
        }

        /// <summary>
        /// Обработка выбора карты для заказа.
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <param name="order"></param>
        /// <param name="os"></param>
        /// <param name="vm"></param>
        private bool AddToggleCardToOrder(string cardNumber, IOrder order, IOperationService os, IViewManager vm)
        {
            // Returns true only when every step succeeds. Any failure is caught below and becomes
            // a 40-second host error message and a log entry, including a dismissed chooser or a
            // zero amount.
            var result = false;
            // Spaces are removed so that a number typed in groups still passes the format check.
            cardNumber = cardNumber.Replace(" ", "");
            try
            {
                // The literal digital stands for a card without a physical number. Any other input
                // must be 19 digits starting with the same 8-digit prefix that the name patterns
                // require, followed by 11 digits.
                if (!cardNumber.Equals("digital"))
                {
                    if (!cardNumber.StartsWith("63011900") || cardNumber.Length != 19 || !cardNumber.All(char.IsDigit))
                    {
                        throw new Exception($@"The card number {cardNumber} entered through the reader is not in the correct format.");
                    }
                }

                // проверяем не было ли уже добавлено карты в заказ
                foreach (var orderItem in order.Items.Where(d => !d.Deleted).OfType<IOrderProductItem>())
                {
                    // проверка именования позиций заказа
                    if (string.IsNullOrEmpty(orderItem.ProductCustomName)) continue;
                    // A card already in the order, whether as sale or replenish, is refused with a
                    // popup and then an exception. Group 1 of patternMatching is the action word
                    // and group 3 the card number. Digital names do not match, so several digital
                    // cards can be added.
                    if (!patternMatching.IsMatch(orderItem.ProductCustomName)) continue;
                    var trackGroup = patternMatching.Matches(orderItem.ProductCustomName);
                    if (trackGroup[0].Groups[3].Value.Equals(cardNumber))
                    {
                        var error = string.Format(Language.AddToggleCardToOrder_Order0AlreadyHas1N2Cards, order.Number, trackGroup[0].Groups[1].Value, trackGroup[0].Groups[3].Value);
                        vm.ShowErrorPopup(PluginHelpers.FrontName + "\n" + error);
                        throw new Exception($@"In order  #{order.Number}  {trackGroup[0].Groups[1].Value} of card {trackGroup[0].Groups[3].Value} already exist.");
                    }   
                }
                
                IBalanceAdjustmentCard card = null;
                
                // Only physical numbers are looked up, so a digital card is always sold.
                if (!cardNumber.Equals("digital"))
                {
                    vm.ChangeProgressBarMessage(Language.AddToggleCardToOrder_RequestingDataFromTheServer);
                    card = uploader.GetBalance(cardNumber);
                }

                var actionName = string.Empty;
                var menu = new List<ToggleSaleMenu>();
                // A card the service knows is topped up and an unknown one is sold. The menu is
                // built from the matching price list.
                if (card != null)
                {
                    actionName = "Replenish";
                    menu.AddRange(replenishPrices.Select(price => new ToggleSaleMenu(price, $"{actionName} {price:0.00}")));
                    // The -1000 entry is a sentinel that opens the keypad for a free amount. Both
                    // actions add it only when ToggleOpenPriceReplenish is set.
                    if (Settings.Default.ToggleOpenPriceReplenish)
                    {
                        menu.Add(new ToggleSaleMenu(-1000m, "Set " + actionName + " price"));
                    }
                }
                else
                {
                    actionName = "Sale";
                    menu.AddRange(salePrices.Select(price => new ToggleSaleMenu(price, $"{actionName} {price:0.00}")));
                    if (Settings.Default.ToggleOpenPriceReplenish)
                    {
                        menu.Add(new ToggleSaleMenu(-1000m, "Set " + actionName + " price"));
                    }
                }
                
                // Dismissing the chooser throws, which ends in the error message and a false
                // result.
                var sum = (vm.ShowChooserPopup(actionName + " card " + cardNumber + "\nSelect amount:", menu, menuSaleFunc, null, ButtonWidth.Wide) ?? throw new Exception(string.Format(Language.AddToggleCardToOrder_Amount0NotSpecified, actionName))).Price;
                // When the sentinel is chosen, the keypad runs synchronously on the WPF
                // dispatcher, as in the payment button, and a missing window gives zero.
                if (sum == -1000m)
                {
                    PluginContext.Log.Info($"{nameof(AddToggleCardToOrder)} ::  External window started.");

                    var cts = new CancellationTokenSource();

                    KeypadWindow wnd = null;

                    var p = new Task(() =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                wnd = new KeypadWindow(Language.AddToggleCardToOrder_EnterAmount, false, 9);
                                wnd.ShowDialog();
                                cts.Cancel(); // закрыть окно, ввод закончен
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.Message, ex);
                            }
                        });
                    });

                    p.Start();
                    p.Wait();
                    sum = wnd?.Result.StrToDecimal() ?? decimal.Zero;
                    PluginContext.Log.Info($"{nameof(AddToggleCardToOrder)} ::  External window finished.");
                }
                // Refuses zero or negative amounts, which also covers a cancelled keypad.
                if (sum <= decimal.Zero) throw new Exception(string.Format(Language.AddToggleCardToOrder_TheSumOf0CannotBeEqualTo0, actionName));

                // добавляем к позициям заказа новую
                var session = os.CreateEditSession();
                // Adds one unit of the configured product to the first guest at the chosen open
                // price. Its custom name, "Sale card N" or "Replenish card N", is exactly what the
                // regexes match later, when the bill is checked and when the cheque is closed.
                var orderProductItemStub = session.AddOrderProductItem(Guid.NewGuid(), decimal.One, toggleProduct, os.GetOrderById(order.Id), order.Guests[0]);
                session.SetOpenPrice(sum, orderProductItemStub, os.GetOrderById(order.Id));
                session.SetProductItemCustomName(actionName + " card " + cardNumber, os.GetOrderById(order.Id), orderProductItemStub);
                // Changes are submitted only if the session recorded any.
                if (session.HasChanges)
                {
                    var r = os.SubmitChanges(session, os.GetCredentials());
                    var orderProductItem = r.Get(orderProductItemStub);
                }
                result = true;
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage(e.Message, PluginHelpers.FrontName, TimeSpan.FromSeconds(40));
                PluginContext.Log.Error(e.Message);
            }
            return result;
        }

        /// <summary>
        /// Обработка считывания карты в редактировании заказа.
        /// </summary>
        /// <param name="obj"></param>
        private bool OrderEditCardSlided((CardInputDialogResult, IOrder, IOperationService, IViewManager) obj)
        {
            PluginContext.Log.Info($"{nameof(OrderEditCardSlided)} :: executed.");
            PluginContext.Log.Debug($"{nameof(OrderEditCardSlided)} :: CardInputDialogResult :" + JsonConvert.SerializeObject(obj.Item1) + ".");
            // The Track 2 sentinel characters ';' and '?' are stripped before the number is
            // checked. The handler returns the result of AddToggleCardToOrder.
            return AddToggleCardToOrder(obj.Item1.Track2.Replace(";", "").Replace("?", ""), obj.Item2, obj.Item3, obj.Item4);
        }
        
        /// <summary>
        /// Обработка сканирования штрих-кода в редактировании заказа.
        /// </summary>
        /// <param name="obj"></param>
        private bool OrderEditBarcodeScanned((string, IOrder, IOperationService, IViewManager) obj)
        {
            PluginContext.Log.Info($"{nameof(OrderEditCardSlided)} :: executed.");
            PluginContext.Log.Debug(obj.Item1);
            // The scanned text goes to AddToggleCardToOrder as it is; that method removes its
            // spaces.
            return AddToggleCardToOrder(obj.Item1, obj.Item2, obj.Item3, obj.Item4);
        }

        /// <summary>
        /// Обработка нажатия кнопки в меню редактирования заказа.
        /// </summary>
        /// <param name="obj"></param>
        private void ButtonToOrderEditScreen((IOrder, IOperationService, IViewManager) obj)
        {
            //Поиск карты:
            PluginContext.Log.Debug($"{nameof(ButtonToOrderEditScreen)} :: started.");

            // The extended dialog can return a barcode, a card swipe or typed text, and null means
            // it was cancelled. Each kind is reduced to a card number; an empty typed entry
            // becomes digital, so a new digital card is sold.
            var data = obj.Item3.ShowExtendedKeyboardDialog(Language.ButtonToOrderEditScreen_EnterTheCardNumberOrLeaveBlankToCreateADigitalCard, "", false, 30, false, false, true, true, null, null);
            if (data == null) return;

            if (data is BarcodeInputDialogResult barcodeInputDialogResult)
            {
                PluginContext.Log.Debug($"{nameof(ButtonToOrderEditScreen)} :: BarcodeInputDialogResult : {barcodeInputDialogResult}.");
                AddToggleCardToOrder(barcodeInputDialogResult.Barcode, obj.Item1, obj.Item2, obj.Item3);
            }
            else if (data is CardInputDialogResult cardInputDialogResult)
            {
                PluginContext.Log.Debug($"{nameof(ButtonToOrderEditScreen)} :: CardInputDialogResult : " + JsonConvert.SerializeObject(cardInputDialogResult) + ".");
                AddToggleCardToOrder(cardInputDialogResult.Track2.Replace(";", "").Replace("?", ""), obj.Item1, obj.Item2, obj.Item3);
            }
            else if (data is StringInputDialogResult stringInputDialogResult)
            {
                PluginContext.Log.Debug($"{nameof(ButtonToOrderEditScreen)} :: StringInputDialogResult : " + stringInputDialogResult.Result + ".");
                AddToggleCardToOrder(string.IsNullOrEmpty(stringInputDialogResult.Result) ? "digital" : stringInputDialogResult.Result, obj.Item1, obj.Item2, obj.Item3);
            }
            else
            {
                PluginContext.Log.Debug($"{nameof(ButtonToOrderEditScreen)} :: selected no action.");
            }

            PluginContext.Log.Debug($"{nameof(ButtonToOrderEditScreen)} :: finished.");
        }

        /// <summary>
        /// Reinitialize types depending on CurrentCulture.
        /// </summary>
        /// <param name="culture"></param>
        /// <param name="uiCulture"></param>
        private void ReinitializeCulture(CultureInfo culture = null, CultureInfo uiCulture = null)
        {
            // With no arguments, as in the constructor, both cultures come from host settings. The
            // culture-change notification passes its two values directly. Both the current thread
            // and the defaults for new threads are updated.
            if (culture == null && uiCulture == null)
            {
                var settings = PluginContext.Operations.GetHostTerminalSettings();
                culture = settings.Culture;
                uiCulture = settings.UICulture;
            }
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = uiCulture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }

        /// <summary>
        /// Does dispose.
        /// </summary>
        public void Dispose()
        {
            // The dispatcher is shut down only if InitializeUiDispatcher created it; a host-owned
            // application is left running. The subscriptions, including the uploader, are disposed
            // afterwards.
            if (ownsUiDispatcher) ShutdownUiDispatcher();

            subscriptions?.Dispose();
        }

        /// <summary>
        /// Set once the plug-in has started its own UI thread, the only dispatcher Dispose stops.
        /// </summary>
        private static bool ownsUiDispatcher;

        private static void InitializeUiDispatcher()
        {
            // Does nothing when a WPF application already exists in the process.
            if (Application.Current != null) return;

            var uiThreadStartedSignal = new ManualResetEvent(false);

            try
            {
                // A dedicated STA thread, as WPF requires, hosts an Application whose explicit
                // shutdown mode keeps it running with no open windows, so later dialogs can be
                // invoked on it.
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    // Startup fires once Run has begun, when Application.Current is already set.
                    // The handler signals the waiting caller and unsubscribes itself.
                    void OnStartup(object s, StartupEventArgs e)
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= OnStartup;
                    }

                    app.Startup += OnStartup;

                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Blocks until the new application is running, so the keypad code can rely on
                // Application.Current as soon as construction ends.
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
            finally
            {
                // The event is disposed once WaitOne returns, or if starting the thread throws.
                uiThreadStartedSignal?.Dispose();
            }
        }
        private static void ShutdownUiDispatcher()
        {
            // Shuts down the plugin's own dispatcher and waits for its thread to finish, so
            // Dispose returns only after the UI thread has ended.
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }

        #endregion
    }
}
