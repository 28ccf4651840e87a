/*
 * Builds a custom context menu from a light-dismiss Popup that holds a rounded acrylic Border, a
 * ScrollViewer and a StackPanel of button rows. Callers fill Items and call ShowAt. Show then
 * rebuilds every row from Items, measures the surface against the window, places it next to the
 * target or the given point, keeps it 8 pixels inside the viewport, and opens the popup. A submenu
 * row creates a child menu of this same class and keeps it in _activeSubmenu, so closing the
 * parent also closes the child. Invoking an item closes the whole chain and then raises the item's
 * Click event.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Models;
using Windows.Foundation;

namespace SoundyNative.Controls;

public sealed class SoundyContextMenu
{
    /// <summary>
    /// Maps each IconElement to the ContentPresenter that currently hosts it. CreateRow uses it to
    /// detach an icon before hosting it again, because rows are rebuilt on every open and an
    /// element can have only one parent. The weak keys do not keep icons alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IconElement, ContentPresenter> IconHosts = new();
    /// <summary>
    /// Light dismiss closes the popup when the user clicks outside it.
    /// </summary>
    private readonly Popup _popup = new() { IsLightDismissEnabled = true };
    private readonly StackPanel _itemsPanel = new()
    {
        Spacing = 1,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly Border _surface;
    private readonly ScrollViewer _scroller;
    /// <summary>
    /// The surface starts at 0.97 scale and opacity 0. PrepareForOpen sets both to 1 just before
    /// the popup opens.
    /// </summary>
    private readonly ScaleTransform _surfaceScale = new() { ScaleX = 0.97, ScaleY = 0.97 };
    /// <summary>
    /// Holds the child menu opened from a submenu row, or null when none is open.
    /// </summary>
    private SoundyContextMenu? _activeSubmenu;
    /// <summary>
    /// Set only on child menus created by OpenSubmenu, where it points at the parent's Close, so
    /// picking an item in a submenu closes the menus above it too.
    /// </summary>
    private Action? _onItemInvoked;

    public Collection<SoundyMenuEntry> Items { get; } = new();
    public XamlRoot? XamlRoot { get; set; }
    public FlyoutPlacementMode Placement { get; set; } = FlyoutPlacementMode.Bottom;

    public SoundyContextMenu()
    {
        // Horizontal scrolling is off, so long labels are trimmed instead. A vertical scrollbar
        // appears only when the items exceed the MaxHeight that MeasureSurface sets.
        _scroller = new ScrollViewer
        {
            Content = _itemsPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(4),
            MaxWidth = 350,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _surface = new Border
        {
            Background = CreateBackdropBrush(),
            BorderBrush = Brush("#1B1B1B"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(4),
            Opacity = 0,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = _surfaceScale,
            MinWidth = 264,
            MaxWidth = 360,
            Child = _scroller
        };
        _popup.Child = _surface;
    }

    public void ShowAt(FrameworkElement target) => Show(target, null);

    public void ShowAt(FrameworkElement target, Point position) => Show(target, position);

    /// <summary>
    /// Only options.Position is used. When it is null, the Placement property decides where the
    /// menu goes.
    /// </summary>
    public void ShowAt(FrameworkElement target, FlyoutShowOptions options) => Show(target, options.Position);

    private void Show(FrameworkElement target, Point? localPosition)
    {
        // A target with no XamlRoot is not in a live tree, so the menu is not shown.
        if (target.XamlRoot is null) return;
        // The first target's root is kept. Later targets that have a different root still use the
        // stored one.
        XamlRoot ??= target.XamlRoot;
        _popup.XamlRoot = XamlRoot;
        BuildItems();

        Size viewport = XamlRoot.Size;
        // The height cap is the viewport height minus 24, bounded to 160..560. For example, a
        // 700-pixel window gives 560, a 300-pixel window gives 276, and a 150-pixel window gives
        // 160.
        double availableHeight = Math.Max(160, Math.Min(560, viewport.Height - 24));
        Size desired = MeasureSurface(viewport, availableHeight);
        // This check comes after BuildItems and MeasureSurface, so both still run when the method
        // returns here.
        if (XamlRoot.Content is not UIElement rootContent) return;

        Point origin;
        // Converts the explicit point, or the target's top-left corner, into root coordinates. Any
        // exception from the transform cancels the show without a message.
        try { origin = target.TransformToVisual(rootContent).TransformPoint(localPosition ?? new Point(0, 0)); }
        catch { return; }

        double x = origin.X;
        double y = origin.Y;
        // Placement applies only when no position was given. With a position, the menu's top-left
        // corner sits at that point. Placement modes not listed here leave the menu at the
        // target's top-left corner.
        if (localPosition is null)
        {
            switch (Placement)
            {
                case FlyoutPlacementMode.Top:
                case FlyoutPlacementMode.TopEdgeAlignedLeft:
                    y -= desired.Height;
                    break;
                case FlyoutPlacementMode.Bottom:
                case FlyoutPlacementMode.BottomEdgeAlignedLeft:
                    y += target.ActualHeight;
                    break;
                case FlyoutPlacementMode.BottomEdgeAlignedRight:
                    // Moves the menu left so that its right edge lines up with the target's right
                    // edge.
                    x += target.ActualWidth - desired.Width;
                    y += target.ActualHeight;
                    break;
                case FlyoutPlacementMode.TopEdgeAlignedRight:
                    x += target.ActualWidth - desired.Width;
                    y -= desired.Height;
                    break;
            }
        }

        // Keeps an 8-pixel margin on both sides. With a 1000-pixel viewport and a 300-pixel menu,
        // x is held within [8, 692]. A menu wider than the viewport minus 16 is pinned at 8.
        x = Math.Clamp(x, 8, Math.Max(8, viewport.Width - desired.Width - 8));
        // Flips the menu above the anchor when it would cross the bottom margin and there is room
        // above origin.Y. For example, with a viewport height of 800, origin.Y of 700 and a menu
        // height of 300, y becomes 400.
        if (y + desired.Height > viewport.Height - 8 && origin.Y - desired.Height >= 8)
            y = origin.Y - desired.Height;
        // The final clamp covers the case where the menu fits neither below nor above.
        y = Math.Clamp(y, 8, Math.Max(8, viewport.Height - desired.Height - 8));

        _popup.HorizontalOffset = x;
        _popup.VerticalOffset = y;
        PrepareForOpen();
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Rows are recreated from scratch on each open, so changes made to Items between opens show
    /// up. Any open submenu is closed because the row it was anchored to is thrown away.
    /// </summary>
    private void BuildItems()
    {
        _itemsPanel.Children.Clear();
        _activeSubmenu?.Close();
        _activeSubmenu = null;

        foreach (SoundyMenuEntry entry in Items)
        {
            // Separators add no row. Entries of any other unknown subclass are skipped as well.
            if (entry is SoundyContextMenuSeparator) continue;
            if (entry is SoundyContextSubMenu submenu)
            {
                _itemsPanel.Children.Add(CreateRow(submenu.Text, submenu.Icon, submenu.Foreground, true,
                    button => OpenSubmenu(submenu, button)));
                continue;
            }
            if (entry is not SoundyContextMenuItem item) continue;
            // An item with HeaderTrack is drawn as a track card, and its Text, Icon, Foreground
            // and Background are not used.
            _itemsPanel.Children.Add(item.HeaderTrack is null
                ? CreateRow(item.Text, item.Icon, item.Foreground, false, _ => InvokeItem(item), item.Background)
                : CreateTrackHeader(item));
        }
    }

    /// <summary>
    /// Builds one row: a 19-pixel icon column, a star-sized label column and, for submenus only, a
    /// 14-pixel chevron column. The action receives the button itself so a submenu can be anchored
    /// to it.
    /// </summary>
    private Button CreateRow(
        string text,
        IconElement? icon,
        Brush? foreground,
        bool hasSubmenu,
        Action<Button> action,
        Brush? background = null)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            Padding = new Thickness(9, 4, 10, 4),
            Margin = new Thickness(1, 0, 1, 0),
            CornerRadius = new CornerRadius(8),
            Background = background ?? Brush("#00000000"),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            UseLayoutRounding = true
        };
        AutomationProperties.SetName(button, text);

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(19) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (hasSubmenu) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });

        if (icon is not null)
        {
            // Clears the presenter from an earlier build or another menu so the icon is never
            // parented twice when it is hosted again below.
            if (IconHosts.TryGetValue(icon, out ContentPresenter? previousHost)) previousHost.Content = null;
            var iconHost = new ContentPresenter
            {
                Content = icon,
                Width = 17,
                Height = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            IconHosts.AddOrUpdate(icon, iconHost);
            grid.Children.Add(iconHost);
        }

        var label = new TextBlock
        {
            Text = text,
            FontFamily = GetUiFont(),
            FontSize = 12.5,
            Foreground = foreground ?? Brush("#F1F1F3"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            UseLayoutRounding = true
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        if (hasSubmenu)
        {
            var chevron = new SfIcon
            {
                Symbol = SfSymbol.ChevronRight,
                Size = 12,
                Foreground = Brush("#777777")
            };
            Grid.SetColumn(chevron, 2);
            grid.Children.Add(chevron);
        }

        button.Content = grid;
        button.PointerEntered += (_, _) => button.Background = Brush("#191919");
        // Pointer exit restores the caller's background, or transparent when none was given.
        button.PointerExited += (_, _) => button.Background = background ?? Brush("#00000000");
        button.Click += (_, _) => action(button);
        return button;
    }

    /// <summary>
    /// Builds a track card with a 42-pixel cover square and the title above the artist. Clicking it
    /// invokes the item just as a normal row does.
    /// </summary>
    private Button CreateTrackHeader(SoundyContextMenuItem item)
    {
        Track track = item.HeaderTrack!;
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 60,
            Padding = new Thickness(8),
            Margin = new Thickness(1, 1, 1, 3),
            CornerRadius = new CornerRadius(9),
            Background = Brush("#00000000"),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Screen readers hear "Title, Artist".
        AutomationProperties.SetName(button, track.Title + ", " + track.Artist);

        var grid = new Grid { ColumnSpacing = 9 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cover = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(7),
            Background = Brush("#222222")
        };
        // When CoverUrl is relative or does not parse, no image is loaded and the dark gray
        // placeholder stays.
        if (Uri.TryCreate(track.CoverUrl, UriKind.Absolute, out Uri? coverUri))
        {
            cover.Background = new ImageBrush
            {
                ImageSource = new BitmapImage(coverUri),
                Stretch = Stretch.UniformToFill
            };
        }
        grid.Children.Add(cover);

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3
        };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock
        {
            Text = track.Title,
            FontFamily = GetUiFont(),
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            Foreground = Brush("#F4F4F5"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        text.Children.Add(new TextBlock
        {
            Text = track.Artist,
            FontFamily = GetUiFont(),
            FontSize = 11,
            Foreground = Brush("#A5A5AB"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        grid.Children.Add(text);

        button.Content = grid;
        button.Click += (_, _) => InvokeItem(item);
        button.PointerEntered += (_, _) => button.Background = Brush("#191919");
        button.PointerExited += (_, _) => button.Background = Brush("#00000000");
        return button;
    }

    /// <summary>
    /// Does nothing until this menu's popup has a XamlRoot, which it gets once the menu has been
    /// shown. Each click builds a new child menu. The entries are added to it by reference, so it
    /// shares the same item objects and their Click handlers.
    /// </summary>
    private void OpenSubmenu(SoundyContextSubMenu submenu, FrameworkElement button)
    {
        if (_popup.XamlRoot is null) return;
        _activeSubmenu?.Close();
        var child = new SoundyContextMenu
        {
            XamlRoot = XamlRoot,
            Placement = FlyoutPlacementMode.RightEdgeAlignedTop
        };
        foreach (SoundyMenuEntry entry in submenu.Items) child.Items.Add(entry);
        // The child calls this menu's Close when one of its items is invoked.
        child._onItemInvoked = Close;
        _activeSubmenu = child;
        child.ShowAsSubmenu(button);
    }

    /// <summary>
    /// Ignores Placement. The submenu opens at the row's right edge, level with the row's top, and
    /// moves to the row's left side when it would cross the right margin. For example, with a
    /// viewport width of 1000, a row at x 700 that is 300 wide and a 280-wide menu, x goes from
    /// 1000 to 420.
    /// </summary>
    private void ShowAsSubmenu(FrameworkElement target)
    {
        if (target.XamlRoot is null || XamlRoot?.Content is not UIElement root) return;
        _popup.XamlRoot = XamlRoot;
        BuildItems();
        Size viewport = XamlRoot.Size;
        double height = Math.Max(160, Math.Min(560, viewport.Height - 24));
        Size desired = MeasureSurface(viewport, height);
        Point point = target.TransformToVisual(root).TransformPoint(new Point(0, 0));

        double x = point.X + target.ActualWidth;
        if (x + desired.Width > viewport.Width - 8) x = point.X - desired.Width;
        _popup.HorizontalOffset = Math.Clamp(x, 8, Math.Max(8, viewport.Width - desired.Width - 8));
        _popup.VerticalOffset = Math.Clamp(point.Y, 8, Math.Max(8, viewport.Height - desired.Height - 8));
        PrepareForOpen();
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Closes this menu first, then the parent chain, and only then raises Click, so the handler
    /// runs after every menu is closed.
    /// </summary>
    private void InvokeItem(SoundyContextMenuItem item)
    {
        Close();
        _onItemInvoked?.Invoke();
        item.RaiseClick();
    }

    public void Close()
    {
        // Closes nested submenus depth-first before hiding this popup.
        _activeSubmenu?.Close();
        _activeSubmenu = null;
        _popup.IsOpen = false;
    }

    private void PrepareForOpen()
    {
        _surface.Opacity = 1;
        _surfaceScale.ScaleX = 1;
        _surfaceScale.ScaleY = 1;
    }

    /// <summary>
    /// Measures in two passes. The widths are reset to auto so the first measure reflects the
    /// content rather than the last width. The desired width is then clamped to [min(264,
    /// viewportWidth), viewportWidth], and the surface is measured again at that fixed width to get
    /// its height. For example, a 1200-pixel viewport and content that wants 200 give a width of
    /// 264.
    /// </summary>
    private Size MeasureSurface(Size viewport, double maxHeight)
    {
        // The viewport width minus 16, bounded to 200..360, so a 300-pixel viewport gives 284.
        double viewportWidth = Math.Min(360, Math.Max(200, viewport.Width - 16));
        _surface.Width = double.NaN;
        _scroller.Width = double.NaN;
        _itemsPanel.Width = double.NaN;
        _scroller.MaxHeight = maxHeight;
        _surface.Measure(new Size(viewportWidth, maxHeight));
        double minWidth = Math.Min(264, viewportWidth);
        double width = Math.Clamp(_surface.DesiredSize.Width, minWidth, viewportWidth);
        _surface.Width = width;
        // The surface's 1-pixel border and 4-pixel padding on each side take 10 pixels. The
        // scroller's own 4-pixel padding takes 8 more, leaving 246 for a 264-wide surface.
        _scroller.Width = Math.Max(0, width - 10);
        _itemsPanel.Width = Math.Max(0, width - 18);
        _surface.Measure(new Size(width, maxHeight));
        return _surface.DesiredSize;
    }

    /// <summary>
    /// Uses the app's ContentControlThemeFontFamily resource when it exists and is a FontFamily.
    /// Otherwise it falls back to Segoe UI.
    /// </summary>
    private static FontFamily GetUiFont()
        => Application.Current.Resources.TryGetValue("ContentControlThemeFontFamily", out object value) &&
           value is FontFamily family ? family : new FontFamily("Segoe UI");

    /// <summary>
    /// A near-opaque black tint, with solid black as the fallback when acrylic is not available.
    /// </summary>
    private static AcrylicBrush CreateBackdropBrush() => new()
    {
        TintColor = Windows.UI.Color.FromArgb(255, 0, 0, 0),
        TintOpacity = .985,
        TintLuminosityOpacity = 0,
        FallbackColor = Windows.UI.Color.FromArgb(255, 0, 0, 0)
    };

    /// <summary>
    /// Parses "#RRGGBB" as an opaque color and any other length as "#AARRGGBB" with base-16 bytes.
    /// For example, "#00000000" gives alpha 0, which is fully transparent.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        if (color.Length == 7)
            return new SolidColorBrush(Windows.UI.Color.FromArgb(255, Convert.ToByte(color.Substring(1, 2), 16), Convert.ToByte(color.Substring(3, 2), 16), Convert.ToByte(color.Substring(5, 2), 16)));
        return new SolidColorBrush(Windows.UI.Color.FromArgb(Convert.ToByte(color.Substring(1, 2), 16), Convert.ToByte(color.Substring(3, 2), 16), Convert.ToByte(color.Substring(5, 2), 16), Convert.ToByte(color.Substring(7, 2), 16)));
    }
}

public abstract class SoundyMenuEntry;

public sealed class SoundyContextMenuItem : SoundyMenuEntry
{
    public string Text { get; set; } = string.Empty;
    public IconElement? Icon { get; set; }
    public Brush? Foreground { get; set; }
    public Brush? Background { get; set; }
    public object? Tag { get; set; }
    public object? DataContext { get; set; }
    /// <summary>
    /// When set, the item is drawn as a track card instead of a text row.
    /// </summary>
    public Track? HeaderTrack { get; set; }
    public event EventHandler? Click;
    /// <summary>
    /// Called by the menu only after its popups are closed.
    /// </summary>
    internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
}

public sealed class SoundyContextSubMenu : SoundyMenuEntry
{
    public string Text { get; set; } = string.Empty;
    public IconElement? Icon { get; set; }
    public Brush? Foreground { get; set; }
    /// <summary>
    /// These entries are copied into a new child menu each time the submenu opens.
    /// </summary>
    public Collection<SoundyMenuEntry> Items { get; } = new();
}

public sealed class SoundyContextMenuSeparator : SoundyMenuEntry;
