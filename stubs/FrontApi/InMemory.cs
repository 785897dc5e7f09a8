// Stand-in for the front (a host program, not rebuilt here): an in-memory terminal behind the API in
// Api.cs. It holds products, payment types, one point of sale and orders, applies edit sessions to
// those orders, prints receipts and messages to standard output and takes the cashier's answers
// from standard input. Its licence source grants no module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.InMemory
{
    public sealed class ConsoleLog : ILog
    {
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));
        private static void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Number { get; set; }
        public string Name { get; set; }
        public bool CanSetOpenPrice { get; set; }
        public string DescriptionForeign { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; } = PaymentTypeKind.External;
        public string PaymentSystemKey { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem, INewPaymentItemStub
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
        public string CustomData { get; set; }
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public string CustomData { get; set; }

        public string GetCustomData() => CustomData;
    }

    public sealed class ItemComment : IOrderItemComment
    {
        public string Comment { get; set; }
    }

    public sealed class OrderProductItem : IOrderProductItem, IOrderProductItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal? OpenPrice { get; set; }
        public string ProductCustomName { get; set; }
        public decimal ResultSum { get; set; }
        public IOrderItemComment Comment { get; set; }
    }

    public sealed class Guest : IOrderGuest
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public Guid? StornedOrderId { get; set; }
        public Guid? LastChangedTerminalId { get; set; } = Guid.NewGuid();
        public decimal ResultSum => Items.OfType<IOrderProductItem>().Where(item => !item.Deleted).Sum(item => item.ResultSum);
        public List<Guest> GuestList { get; } = new List<Guest> { new Guest() };
        public List<IOrderItem> ItemList { get; } = new List<IOrderItem>();
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        // The plug-in sees copies, as the front's orders are read-only snapshots.
        public IReadOnlyList<IOrderGuest> Guests => GuestList;
        public IReadOnlyList<IOrderItem> Items => ItemList.ToList();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
    }

    public sealed class OrderEditScreen : IOrderEditScreen
    {
        public OrderEditScreen(IOrder order) => Order = order;

        public IOrder Order { get; }
    }

    public sealed class PointOfSale : IPointOfSale, ICashRegister, ICafeSession, IPrinterRef, IHostTerminalSettings, ICredentials
    {
        public Guid Id { get; } = Guid.NewGuid();
        public ICashRegister CashRegister => this;
        public int Number { get; set; } = 1;
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public CultureInfo UICulture { get; set; } = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// The licence source: it grants no module, so every call that needs the licence throws.
    /// </summary>
    public static class Licence
    {
        public static int ModuleId { get; set; }

        public static void Check() => throw new LicenseRestrictionException($"Module {ModuleId} is not licensed.");
    }

    /// <summary>
    /// Records the changes of one edit session; SubmitChanges applies them to the orders.
    /// </summary>
    public sealed class EditSession : IEditSession, IEditSessionResult
    {
        internal readonly List<Action> Changes = new List<Action>();

        public bool HasChanges => Changes.Any();

        public IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrder order, IOrderGuest guest)
        {
            var item = new OrderProductItem { Id = id, Amount = amount, Product = product };
            Changes.Add(() => ((Order)order).ItemList.Add(item));
            return item;
        }

        public void SetOpenPrice(decimal price, IOrderProductItemStub item, IOrder order)
        {
            var productItem = (OrderProductItem)item;
            Changes.Add(() => { productItem.OpenPrice = price; productItem.ResultSum = price * productItem.Amount; });
        }

        public void SetProductItemCustomName(string name, IOrder order, IOrderProductItemStub item) =>
            Changes.Add(() => ((OrderProductItem)item).ProductCustomName = name);

        public INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, string customData, string silentCustomData, IPaymentType paymentType, IOrder order)
        {
            var payment = new PaymentItem { Sum = sum, Type = paymentType ?? throw new ArgumentNullException(nameof(paymentType)), CustomData = customData };
            Changes.Add(() => ((Order)order).PaymentList.Add(payment));
            return payment;
        }

        public void ChangeExternalPaymentItemCustomData(string customData, IPaymentItemStub item, IOrder order)
        {
            var payment = (PaymentItem)(item ?? throw new ArgumentNullException(nameof(item)));
            Changes.Add(() => payment.CustomData = customData);
        }

        public void ChangePaymentItemSum(decimal sum, decimal tenderSum, decimal resultSum, IPaymentItemStub item, IOrder order)
        {
            var payment = (PaymentItem)(item ?? throw new ArgumentNullException(nameof(item)));
            Changes.Add(() => payment.Sum = sum);
        }

        public IOrderProductItem Get(IOrderProductItemStub stub) => (IOrderProductItem)stub;
    }

    public sealed class Notifications : INotificationService
    {
        public Subject<IScreen> Screen { get; } = new Subject<IScreen>();
        public IObservable<IScreen> ScreenChanged => Screen;
        public IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public IObservable<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; } = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        public IObservable<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque { get; } = new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        public IObservable<(CultureInfo, CultureInfo)> CurrentCultureChanged { get; } = new Subject<(CultureInfo, CultureInfo)>();
        public HandlerChain<(string, IOrder, IOperationService, IViewManager)> OrderEditBarcodeScanned { get; } = new HandlerChain<(string, IOrder, IOperationService, IViewManager)>();
        public HandlerChain<(CardInputDialogResult, IOrder, IOperationService, IViewManager)> OrderEditCardSlided { get; } = new HandlerChain<(CardInputDialogResult, IOrder, IOperationService, IViewManager)>();
    }

    /// <summary>
    /// Dialogs answered from standard input, one line each; popups go to standard output. A typed
    /// line that starts with "barcode:" is a scanned barcode, one with "track:" a swiped card.
    /// </summary>
    public sealed class ViewManager : IViewManager
    {
        public InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isPassword, int maxLength, bool capitalize, bool multiline, bool enableCardSlider, bool enableBarcode, string okText = null, string cancelText = null)
        {
            Console.WriteLine($"[DIALOG] {title}");
            var line = Console.In.ReadLine();
            if (line == null) return null;
            if (line.StartsWith("barcode:")) return new BarcodeInputDialogResult(line.Substring(8));
            if (line.StartsWith("track:")) return new CardInputDialogResult(line.Substring(6));
            return new StringInputDialogResult(line);
        }

        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.Narrow)
        {
            Console.WriteLine($"[CHOOSER] {title}");
            for (var i = 0; i < items.Count; i++) Console.WriteLine($"  {i + 1}. {textGetter(items[i])}");
            return int.TryParse(Console.In.ReadLine(), out var number) && number > 0 && number <= items.Count ? items[number - 1] : default;
        }

        public void ShowOkPopup(string title, string message, string okText = null) => Console.WriteLine($"[POPUP] {title}: {message}");

        public void ChangeProgressBarMessage(string message) => Console.WriteLine($"[PROGRESS] {message}");
    }

    public sealed class Terminal : IOperationService, IIntegrationService
    {
        public Terminal(string dataStorageDirectoryPath) => DataStorageDirectoryPath = dataStorageDirectoryPath;

        public string DataStorageDirectoryPath { get; }
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<Order> Orders { get; } = new List<Order>();
        public PointOfSale PointOfSale { get; } = new PointOfSale();
        public ViewManager View { get; } = new ViewManager();
        public Order CurrentOrder { get; set; }

        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;
        public IReadOnlyList<IProduct> GetAllProducts() => Products;
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemKey;
        public IHostTerminalSettings GetHostTerminalSettings() => PointOfSale;
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => new[] { PointOfSale };
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister) => cashRegister == PointOfSale ? PointOfSale : null;
        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Console.WriteLine($"[MESSAGE] {source}: {message}");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            Licence.Check();
            return null;
        }

        public (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback, string iconGeometry)
        {
            Licence.Check();
            return default;
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback, string iconGeometry)
        {
            Licence.Check();
            return null;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            Licence.Check();
            return null;
        }

        public bool TryEditCurrentOrder(Action<(IOrder, IOperationService, IViewManager)> edit)
        {
            if (CurrentOrder == null) return false;
            edit((CurrentOrder, this, View));
            return true;
        }

        public IPrinterRef TryGetReceiptChequePrinter(bool useDefault) => PointOfSale;

        public bool Print(IPrinterRef printer, Document document, bool throwOnError)
        {
            Console.WriteLine($"[PRINT] {document.Markup}");
            return true;
        }

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(order => order.Id == orderId);
        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");
        public ICredentials GetCredentials() => PointOfSale;
        public IEditSession CreateEditSession() => new EditSession();

        public IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var editSession = (EditSession)session;
            editSession.Changes.ForEach(change => change());
            editSession.Changes.Clear();
            return editSession;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => ((Order)order).PaymentList.Remove((PaymentItem)paymentItem);
        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePaymentItem(paymentItem, order, credentials);
        public string TryGetOrderExternalDataByKey(IOrder order, string key) => ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;
        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials) => ((Order)order).ExternalData[key] = value;
    }

    /// <summary>
    /// The front's part: it sets the plug-in context, creates the plug-in of an assembly, shows
    /// screens and, at the end, disposes the plug-in and logs what that throws.
    /// </summary>
    public sealed class Front : IDisposable
    {
        public Front(Terminal terminal)
        {
            Terminal = terminal;
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = terminal;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = terminal;
        }

        public Terminal Terminal { get; }
        public Notifications Notifications { get; } = new Notifications();
        public IFrontPlugin Plugin { get; private set; }

        public IFrontPlugin Load(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Licence.ModuleId = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId ?? 0;
            try
            {
                return Plugin = (IFrontPlugin)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public void ShowOrderEditScreen(Order order)
        {
            Terminal.CurrentOrder = order;
            Notifications.Screen.OnNext(new OrderEditScreen(order));
        }

        public void Dispose()
        {
            try
            {
                Plugin?.Dispose();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Plug-in failed on Dispose.", e);
            }
        }
    }
}
