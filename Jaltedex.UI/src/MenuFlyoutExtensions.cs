using Microsoft.UI.Xaml.Controls;

namespace Jaltedex.UI;

internal static class MenuFlyoutExtensions
{
    /// <summary>Appends an item with the given text and returns it.</summary>
    public static MenuFlyoutItem AddMenuItem(this MenuFlyout flyout, string text)
    {
        var item = new MenuFlyoutItem { Text = text };
        flyout.Items.Add(item);
        return item;
    }
}
