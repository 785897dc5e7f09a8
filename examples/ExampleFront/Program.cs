// The front's part for a try of the plug-in: a terminal with the card product, both payment types
// and an open order. It creates the plug-in, goes to the order edit screen and disposes the plug-in.
using System;
using System.Configuration;
using System.IO;
using Brarovo.Front.Api.InMemory;

namespace ExampleFront
{
    static class Program
    {
        static void Main()
        {
            var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.UseTogglePlugin.Properties.Settings");
            var terminal = new Terminal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            terminal.Products.Add(new Product
            {
                Number = settings.Settings.Get("ToggleProductNumber").Value.ValueXml.InnerText,
                Name = "Gift card",
                CanSetOpenPrice = true,
                DescriptionForeign = "replenishPrices=10;20;50\nsalePrices=25;50;100"
            });
            terminal.PaymentTypes.Add(new PaymentType { Name = "UseToggle", PaymentSystemKey = "UseToggle" });
            terminal.PaymentTypes.Add(new PaymentType { Name = "UseToggle Discount", PaymentSystemKey = "UseToggleDiscount" });
            var order = new Order { Number = 1 };
            terminal.Orders.Add(order);

            using (var front = new Front(terminal))
            {
                front.Load(typeof(Brarovo.Front.Api.UseTogglePlugin.UseTogglePlugin).Assembly);
                front.ShowOrderEditScreen(order);
            }
        }
    }
}
