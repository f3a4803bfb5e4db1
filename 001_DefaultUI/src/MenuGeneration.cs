namespace DefaultUI
{
    using System.Collections.ObjectModel;
    using System.Windows.Controls;
    using renvevio.shaim;

    /// <summary>
    /// Builds the plugin menus of the UI set from the dynamic menu items plugins have added.
    /// </summary>
    internal static class MenuGeneration
    {
        /// <summary>
        /// Fills a menu with one item per dynamic menu item; each menu item's Tag is its dynamic item,
        /// which the menu's click handler triggers.
        /// </summary>
        public static void BuildMenu(ReadOnlyCollection<ShaimDynamicMenuItem> items, MenuItem menu, ICore core)
        {
            // Clearing first keeps a rebuild from adding duplicates.
            menu.Items.Clear();
            foreach (ShaimDynamicMenuItem item in items)
            {
                MenuItem menuItem = new MenuItem();
                // The header falls back to the item's Parent text when there is no plugin info.
                menuItem.Header = item.Plugin == null || item.Plugin.PluginInfo == null ? item.Parent.ToString() : item.Plugin.PluginInfo.Name;
                menuItem.Tag = item;
                menu.Items.Add(menuItem);
            }
        }
    }
}
