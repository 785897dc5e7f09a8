// Stand-in for the front's plug-in API (Brarovo.Front.Api). The front is a host program that is not
// rebuilt here: these are only the types and members that the plug-in calls, in the namespaces its
// using lines name. InMemory.cs holds the terminal behind them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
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
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IReceiptPrinter { }

    public interface IPaymentDataContext
    {
        string GetCustomData();
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
    }

    /// <summary>
    /// A notification whose handlers answer whether they took the event.
    /// </summary>
    public sealed class HandlerChain<T>
    {
        private readonly List<Func<T, bool>> handlers = new List<Func<T, bool>>();

        public IDisposable Subscribe(Func<T, bool> handler)
        {
            handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => handlers.Remove(handler));
        }

        public bool Raise(T value) => handlers.ToArray().Any(handler => handler(value));
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; }
        IObservable<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque { get; }
        IObservable<(CultureInfo, CultureInfo)> CurrentCultureChanged { get; }
        HandlerChain<(string, IOrder, IOperationService, IViewManager)> OrderEditBarcodeScanned { get; }
        HandlerChain<(CardInputDialogResult, IOrder, IOperationService, IViewManager)> OrderEditCardSlided { get; }
    }

    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
        CultureInfo UICulture { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IProduct> GetAllProducts();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback, string iconGeometry);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback, string iconGeometry);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        bool TryEditCurrentOrder(Action<(IOrder, IOperationService, IViewManager)> edit);
        IPrinterRef TryGetReceiptChequePrinter(bool useDefault);
        bool Print(IPrinterRef printer, Document document, bool throwOnError);
        IOrder TryGetOrderById(Guid orderId);
        IOrder GetOrderById(Guid orderId);
        ICredentials GetCredentials();
        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class CannotCreateEntityException : Exception
    {
        public CannotCreateEntityException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = true) : base(message) => CanRetry = canRetry;

        public bool CanRetry { get; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public interface IPrinterRef
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        bool CanSetOpenPrice { get; }
        string DescriptionForeign { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser { }

    public interface ICredentials { }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ICashRegister
    {
        Guid Id { get; }
    }

    public interface IPointOfSale
    {
        ICashRegister CashRegister { get; }
    }

    public interface ICafeSession
    {
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : Editors.Stubs.IPaymentItemStub
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType Type { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface IOrderGuest
    {
        Guid Id { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal? OpenPrice { get; }
        string ProductCustomName { get; }
        decimal ResultSum { get; }
        IOrderItemComment Comment { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        Guid? StornedOrderId { get; }
        Guid? LastChangedTerminalId { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderGuest> Guests { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IOrderEditScreen : IScreen
    {
        IOrder Order { get; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public abstract class InputDialogResult { }

    public class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;

        public string Result { get; }
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;

        public string Track2 { get; }
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;

        public string Barcode { get; }

        public override string ToString() => Barcode;
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Brarovo.Front.Api.Editors.Stubs
{
    public interface IOrderProductItemStub { }

    public interface IPaymentItemStub { }

    public interface INewPaymentItemStub : IPaymentItemStub { }
}

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        bool HasChanges { get; }
        IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrder order, IOrderGuest guest);
        void SetOpenPrice(decimal price, IOrderProductItemStub item, IOrder order);
        void SetProductItemCustomName(string name, IOrder order, IOrderProductItemStub item);
        INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, string customData, string silentCustomData, IPaymentType paymentType, IOrder order);
        void ChangeExternalPaymentItemCustomData(string customData, IPaymentItemStub item, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal tenderSum, decimal resultSum, IPaymentItemStub item, IOrder order);
    }

    public interface IEditSessionResult
    {
        IOrderProductItem Get(IOrderProductItemStub stub);
    }
}

namespace Brarovo.Front.Api.UI
{
    public enum ButtonWidth { Narrow, Wide }

    public interface IViewManager
    {
        InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isPassword, int maxLength, bool capitalize, bool multiline, bool enableCardSlider, bool enableBarcode, string okText = null, string cancelText = null);
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.Narrow);
        void ShowOkPopup(string title, string message, string okText = null);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        public static void ShowErrorPopup(this IViewManager viewManager, string message) => viewManager.ShowOkPopup("Error", message);
    }
}
