/*
 * Turns a TextBlock into a pointer- and keyboard-activated artist link through an attached bool.
 * Setting it true subscribes tap, key and hover handlers and sets the automation control type;
 * false unsubscribes them and restores the plain-text label. Activation passes the trimmed text to
 * MainWindow.Current.OpenArtistLink unless it is empty or a fixed placeholder.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace SoundyNative.Controls;

/// <summary>
/// Делает отображаемое имя исполнителя открытой ссылкой, не меняя визуальный язык.
/// </summary>
public static class ArtistNavigation
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ArtistNavigation),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        // Only TextBlock targets react; on other elements the attached value is stored but has no
        // effect.
        if (element is not TextBlock text)
            return;
        if (args.NewValue is true)
        {
            text.IsTapEnabled = true;
            text.IsTabStop = true;
            // Dependency property callbacks fire only when the value changes, so handlers are
            // added once per false-to-true switch.
            text.Tapped += OnTapped;
            text.KeyDown += OnKeyDown;
            text.PointerEntered += OnPointerEntered;
            text.PointerExited += OnPointerExited;
            AutomationProperties.SetLocalizedControlType(text, "ссылка на исполнителя");
        }
        else
        {
            text.Tapped -= OnTapped;
            text.KeyDown -= OnKeyDown;
            text.PointerEntered -= OnPointerEntered;
            text.PointerExited -= OnPointerExited;
            text.IsTabStop = false;
            AutomationProperties.SetLocalizedControlType(text, "текст");
        }
    }

    private static void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not TextBlock text || !TryGetCredit(text, out string credit))
            return;
        // Marked handled before navigating so parent elements do not also react to the same tap.
        e.Handled = true;
        MainWindow.Current?.OpenArtistLink(credit, text);
    }

    private static void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter and Space activate; any other key, or unusable text, leaves the event
        // unhandled.
        if ((e.Key is not VirtualKey.Enter and not VirtualKey.Space) ||
            sender is not TextBlock text ||
            !TryGetCredit(text, out string credit))
            return;
        e.Handled = true;
        MainWindow.Current?.OpenArtistLink(credit, text);
    }

    private static bool TryGetCredit(TextBlock text, out string credit)
    {
        // Null text becomes empty; the excluded strings are generic placeholder captions that name
        // no real artist.
        credit = text.Text?.Trim() ?? "";
        return credit.Length > 0 && credit is not "Исполнитель" and not "Музыка" and not "Soundy";
    }

    /// <summary>Единственное визуальное дополнение: намёк на гиперссылку без перекраски.</summary>
    private static void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Opacity 0.78 on hover is the only visual cue; OnPointerExited restores 1.0.
        if (sender is TextBlock text)
            text.Opacity = 0.78;
    }

    private static void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is TextBlock text)
            text.Opacity = 1.0;
    }
}
