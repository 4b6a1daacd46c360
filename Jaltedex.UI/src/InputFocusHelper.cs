using Microsoft.UI.Xaml.Controls;

namespace Jaltedex.UI;

internal static class InputFocusHelper
{
    /// <summary>
    /// Takes keyboard focus off the box, which raises its LostFocus. A control can't just drop
    /// focus, but a disabled one hands it on.
    /// </summary>
    public static void ClearFocus(TextBox box)
    {
        box.IsEnabled = false;
        box.IsEnabled = true;
    }
}
