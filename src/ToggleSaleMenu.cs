namespace Brarovo.Front.Api.UseTogglePlugin
{
    /// <summary>
    /// One entry of the amount chooser: the price offered and the text shown for it.
    /// </summary>
    public class ToggleSaleMenu
    {
        public ToggleSaleMenu(decimal price, string name)
        {
            Price = price;
            Name = name;
        }

        public decimal Price { get; }

        public string Name { get; }
    }
}
