/*
 * Builds a fixed list of menu entries, each pairing an OrderPluginsMenu value, stored as an int,
 * with its caption.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.UseTogglePlugin
{
    /// <summary>
    /// Entries of the plug-in's menu in the plug-ins list.
    /// </summary>
    public class UseToggleMenu
    {
        public enum OrderPluginsMenu
        {
            CheckCardBalance
        }

        public static readonly List<UseToggleMenu> OrderEditScreenMenu = new List<UseToggleMenu>
        {
            new UseToggleMenu(OrderPluginsMenu.CheckCardBalance, "Check card balance")
        };

        private UseToggleMenu(OrderPluginsMenu id, string name)
        {
            // CheckCardBalance is the enum's first member, so its entry gets Id 0.
            Id = (int)id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }
    }
}
