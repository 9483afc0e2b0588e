/*
 * Modal confirmation window whose title, message and button labels come from the caller. The
 * static Show method sizes it to its owner and returns ShowDialog's result: true from the confirm
 * button and false from cancel.
 */
using System.Windows;

namespace DrariLor.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string confirmText = "确认", string cancelText = "取消")
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        CancelButton.Content = cancelText;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window, and that value is what ShowDialog returns.
    /// </summary>
    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>模态弹出，返回是否确认。</summary>
    public static bool? Show(Window owner, string title, string message, string confirmText = "确认", string cancelText = "取消")
    {
        // The owner must be non-null because its rendered size is read. The dialog takes the
        // owner's ActualWidth and ActualHeight to cover it.
        var dlg = new ConfirmDialog(title, message, confirmText, cancelText)
        {
            Owner = owner,
            Width = owner.ActualWidth,
            Height = owner.ActualHeight,
        };
        return dlg.ShowDialog();
    }
}
