using System.Windows;
using System.Windows.Controls.Primitives;

namespace Launcher.App.Infrastructure;

/// <summary>
/// An attached property that closes a <see cref="Popup"/> when something inside it
/// is clicked. Attach it on the Popup so individual items need nothing inside the popup itself.
/// </summary>
public static class PopupBehavior
{
    /// <summary>
    /// Defaults to false, so a popup closes on clicks only where this is set to true.
    /// </summary>
    public static readonly DependencyProperty CloseOnClickProperty =
        DependencyProperty.RegisterAttached("CloseOnClick", typeof(bool), typeof(PopupBehavior),
            new PropertyMetadata(false, OnChanged));

    public static bool GetCloseOnClick(DependencyObject d) => (bool)d.GetValue(CloseOnClickProperty);
    public static void SetCloseOnClick(DependencyObject d, bool value) => d.SetValue(CloseOnClickProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Removing first keeps at most one handler when true is set again; removing an unattached
        // handler does nothing.
        element.RemoveHandler(ButtonBase.ClickEvent, (RoutedEventHandler)OnClick);
        if (e.NewValue is true)
            element.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)OnClick);
    }

    /// <summary>
    /// sender is the element carrying the property, so when it is set on the Popup the walk below
    /// stops at once.
    /// </summary>
    private static void OnClick(object sender, RoutedEventArgs e)
    {
        // A toggle must leave the popup where it is.
        if (e.OriginalSource is ToggleButton) return;

        // Find the containing popup by walking up from the clicked item (logical tree).
        DependencyObject? cur = sender as DependencyObject;
        while (cur is not null && cur is not Popup)
            cur = LogicalTreeHelperParent(cur);

        if (cur is Popup popup) popup.IsOpen = false;
    }

    /// <summary>
    /// Falls back to Parent when GetParent returns null.
    /// </summary>
    private static DependencyObject? LogicalTreeHelperParent(DependencyObject d) =>
        System.Windows.LogicalTreeHelper.GetParent(d) ?? (d is FrameworkElement fe ? fe.Parent : null);
}
