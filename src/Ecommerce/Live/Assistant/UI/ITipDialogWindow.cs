/*
 * A tip dialog's Text, plus a NeedReopen value typed as the WPF Visibility.
 */
using System.Windows;

namespace Ecommerce.Live.Assistant.UI
{
    interface ITipDialogWindow
    {
        string Text { get; set; }

        Visibility NeedReopen { get; set; }
    }
}
