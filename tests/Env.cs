/*
 * Builds one shared test environment the first time the class is touched. It makes a terminal on a
 * fresh temp folder with the gift-card product and two payment types, starts the card service on a
 * free loopback port, and points the plug-in's settings at that service. It then initializes
 * SQLCompact.SQL40 and creates the orders database. Tests create fronts with Start, reach private
 * handlers through Call, and wrap each step in Run, so that console dialogs read scripted answers
 * from standard input. Parallel test runs are switched off for the assembly because Console and
 * all of this static state are shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.UseTogglePlugin.Properties;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using Brarovo.Front.Api.UseTogglePlugin.Uploader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    /// <summary>
    /// One stand-in front for the test run, with its data storage folder, the local store and the
    /// card service's replacement on a free port, and the plug-in's settings pointing at it.
    /// </summary>
    static class Env
    {
        public const string Card = "6301190000000000001";
        public static readonly Terminal Terminal = new Terminal(Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N")));
        public static readonly InMemory.Front Front = new InMemory.Front(Terminal);
        public static readonly CardService.Service Service;
        private static readonly int port;
        private static GraphQLUploader uploader;

        static Env()
        {
            // Binding port 0 makes the system choose an unused port, and stopping the listener
            // straight away frees that port for the card service created below.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Number 9001 and the name Gift card match ToggleProductNumber and ToggleSaleType in
            // ApplySettings.
            Terminal.Products.Add(new Product { Number = "9001", Name = "Gift card", CanSetOpenPrice = true, DescriptionForeign = "replenishPrices=10;20.5\nsalePrices=50;25" });
            Terminal.PaymentTypes.Add(new PaymentType { Name = "UseToggle", PaymentSystemKey = "UseToggle" });
            Terminal.PaymentTypes.Add(new PaymentType { Name = "UseToggle Discount", PaymentSystemKey = "UseToggleDiscount" });
            Service = new CardService.Service(port, "cashier", "secret", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"));
            // Subscribing before the first ApplySettings means every later load of
            // Settings.Default is overwritten again with the test values instead of keeping
            // whatever the settings store holds.
            Settings.Default.SettingsLoaded += (sender, e) => ApplySettings();
            ApplySettings();
            SQLCompact.SQL40.Initialize();
            OrdersData.CreateDB();
        }

        public static void ApplySettings()
        {
            var settings = Settings.Default;
            settings["ToggleEndPoint"] = $"http://127.0.0.1:{port}/graphql";
            settings["ToggleUsername"] = "cashier";
            settings["TogglePassword"] = "secret";
            settings["ToggleSiteReference"] = "SITE1";
            settings["ToggleMerchantId"] = 7;
            settings["ToggleSaleType"] = "Gift card";
            settings["ToggleProductNumber"] = "9001";
            settings["ToggleTriedCount"] = 2;
            settings["ToggleTriedTimeOutInSecond"] = 0;
        }

        public static OrdersData Store => PluginHelpers.OrdersData;

        /// <summary>
        /// Runs an action with the cashier's answers on standard input and gives what it wrote.
        /// </summary>
        public static string Run(Action action, string input = "")
        {
            var output = new StringWriter();
            // Both streams are saved and then restored in finally, so an action that throws still
            // leaves the console as it was; the exception propagates and the captured output is
            // dropped.
            var (oldOut, oldIn) = (Console.Out, Console.In);
            Console.SetOut(output);
            // With the default empty input the first ReadLine gives null, so a
            // KeypadWindow.ShowDialog returns false.
            Console.SetIn(new StringReader(input));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        /// <summary>
        /// A new front that creates the plug-in, as the host program does.
        /// </summary>
        public static (InMemory.Front, UseTogglePlugin) Start()
        {
            var front = new InMemory.Front(Terminal);
            // Each front shares the static Terminal, so it sees the same products, payment types
            // and orders; the explicit cast throws InvalidCastException if Load returns some other
            // type.
            return (front, (UseTogglePlugin)front.Load(typeof(UseTogglePlugin).Assembly));
        }

        /// <summary>
        /// Created on first read and then kept for the whole run.
        /// </summary>
        public static GraphQLUploader Uploader => uploader ?? (uploader = new GraphQLUploader());

        /// <summary>
        /// Calls one of the plug-in's private handlers, as the front would once it is registered.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                // Only non-public instance methods are searched. An unknown name makes GetMethod
                // return null, which leads to a NullReferenceException, and an overloaded name
                // throws AmbiguousMatchException.
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the handler's own exception with its original stack trace, so tests see
                // its real type and not TargetInvocationException; the throw after it is never
                // reached but is needed to compile.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Reads a private instance field; the cast throws if T does not match the stored value.
        /// </summary>
        public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public static long Balance(string card) => Service.Cards[card].Balance;

        /// <summary>
        /// Product is the first entry in Terminal.Products, which is the gift card from the static
        /// constructor, or null if the list is empty.
        /// </summary>
        public static OrderProductItem CardLine(string name, decimal openPrice, decimal resultSum) =>
            new OrderProductItem { ProductCustomName = name, OpenPrice = openPrice, ResultSum = resultSum, Product = Terminal.Products.FirstOrDefault() };

        public static Order NewOrder(params OrderProductItem[] items)
        {
            // Numbers follow the count of orders already on the shared terminal: with 3 orders the
            // next is 4, so numbers stay unique only while no order is removed.
            var order = new Order { Number = Terminal.Orders.Count + 1 };
            order.ItemList.AddRange(items);
            Terminal.Orders.Add(order);
            return order;
        }
    }
}
