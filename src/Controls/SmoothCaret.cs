/*
 * Adds a custom, animated caret to TextBox controls in place of the native one. Setting
 * EnableSmoothCaret to true creates one SmoothCaretTracker per TextBox and keeps it in a static
 * dictionary. The tracker makes the native caret brush transparent and adds a 2-pixel Border to
 * the parent Grid or Canvas, or else to a Grid inside the TextBox's visual tree. Focus, text,
 * selection, key and pointer events all go through OnTypingOrActivity. That method moves the
 * Border with UpdatePosition and restarts a 450 ms idle timer whose tick starts a blinking opacity
 * pulse.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;

using System.Collections.Generic;
using System.Linq;

using SoundyNative.Services;

namespace SoundyNative.Controls;

/// <summary>
/// Provides a smooth slide animation for the caret in TextBox controls.
/// </summary>
public static class SmoothCaret
{
    /// <summary>
    /// Attached bool with a default of false; only a change to true has an effect.
    /// </summary>
    public static readonly DependencyProperty EnableSmoothCaretProperty =
        DependencyProperty.RegisterAttached("EnableSmoothCaret", typeof(bool), typeof(SmoothCaret),
            new PropertyMetadata(false, OnEnableSmoothCaretChanged));

    public static bool GetEnableSmoothCaret(DependencyObject obj) => (bool)obj.GetValue(EnableSmoothCaretProperty);
    public static void SetEnableSmoothCaret(DependencyObject obj, bool value) => obj.SetValue(EnableSmoothCaretProperty, value);

    /// <summary>
    /// Ignores targets that are not TextBoxes and changes to false.
    /// </summary>
    private static void OnEnableSmoothCaretChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb)
            return;

        if ((bool)e.NewValue)
        {
            Attach(tb);
        }
    }

    /// <summary>
    /// Manually attach a SmoothCaretTracker to a TextBox, ensuring the native caret is hidden.
    /// </summary>
    public static void Attach(TextBox textBox)
    {
        // A TextBox that already has a tracker is skipped, so its event handlers are never
        // attached twice.
        if (textBox is null || _trackers.ContainsKey(textBox))
            return;

        _trackers[textBox] = new SmoothCaretTracker(textBox);
    }

    // Keep strong roots so caret trackers actually run.
    private static readonly Dictionary<TextBox, SmoothCaretTracker> _trackers = [];
}

/// <summary>
/// Owns the caret Border for one TextBox. It builds the Border once, on the first Loaded or at
/// construction if the TextBox is already loaded.
/// </summary>
internal sealed class SmoothCaretTracker
{
    private readonly TextBox _textBox;
    private Border? _caret;
    private TranslateTransform? _caretTrans;
    /// <summary>
    /// The panel holding the caret; stays null when neither a Grid/Canvas parent nor an inner Grid
    /// is found, and then the caret is never shown in the tree.
    /// </summary>
    private Panel? _hostPanel;

    /// <summary>
    /// Replaced with a new timer on every activity call.
    /// </summary>
    private DispatcherTimer? _typingIdleTimer;
    private Storyboard? _pulseStoryboard;
    private Storyboard? _moveStoryboard;
    /// <summary>
    /// Set only after every step of setup succeeds, so a setup that throws is tried again on the
    /// next Loaded.
    /// </summary>
    private bool _isInitialized;

    public SmoothCaretTracker(TextBox tb)
    {
        _textBox = tb;

        _textBox.Loaded += (s, e) => EnsureInitialized();
        _textBox.Unloaded += (s, e) => Teardown();

        // If the textbox is already loaded (e.g. added to tree manually), initialize now.
        if (_textBox.IsLoaded)
        {
            EnsureInitialized();
        }
    }

    private void EnsureInitialized()
    {
        if (_isInitialized)
            return;

        try
        {
            // 1. Suppress Windows Caret by overriding the theme resource on the TextBox
            // TextControlCaretBrush is the resource key for the native caret color.
            // If it's transparent, the native caret is invisible.
            _textBox.Resources["TextControlCaretBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));

            _caretTrans = new TranslateTransform();

            // Starts hidden (Opacity 0). Its height is max(16, FontSize × 1.25), e.g. FontSize 14
            // gives 17.5; UpdatePosition later rounds this, giving 18.
            _caret = new Border
            {
                Width = 2,
                CornerRadius = new CornerRadius(1),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                Opacity = 0,
                Height = Math.Max(16.0, _textBox.FontSize * 1.25),
                RenderTransform = _caretTrans
            };

            // Draws the caret above the TextBox and other siblings in the same panel.
            Canvas.SetZIndex(_caret, 999);

            if (_textBox.Parent is Panel parent && parent is Grid or Canvas)
            {
                _hostPanel = parent;
                if (!_hostPanel.Children.Contains(_caret))
                {
                    if (_hostPanel is Grid grid)
                    {
                        Grid.SetRow(_caret, 0);
                        Grid.SetColumn(_caret, 0);
                        // Spans every row and column so the caret's layout origin is the Grid's
                        // content corner; e.g. 3 row definitions give RowSpan 3, and none gives 1.
                        Grid.SetRowSpan(_caret, Math.Max(1, grid.RowDefinitions.Count));
                        Grid.SetColumnSpan(_caret, Math.Max(1, grid.ColumnDefinitions.Count));
                    }
                    _hostPanel.Children.Add(_caret);
                }
            }
            else
            {
                // Fallback for TextBoxes without a direct Grid/Canvas parent (e.g. inside a Border or StackPanel)
                var grid = FindVisualChild<Grid>(_textBox);
                // Depth-first search of the TextBox's own visual tree; no row or column spans are
                // set on this path.
                if (grid != null)
                {
                    _hostPanel = grid;
                    if (!_hostPanel.Children.Contains(_caret))
                    {
                        _hostPanel.Children.Add(_caret);
                    }
                }
            }

            // ─── Event Handlers ───

            _textBox.GotFocus += (s, e) =>
            {
                SuppressWindowsCaret();
                // Shows the caret on focus only when nothing is selected; immediate positioning
                // puts it in place without sliding.
                if (_caret != null && _textBox.SelectionLength == 0)
                {
                    _caret.Opacity = 1;
                    UpdatePosition(immediate: true);
                    OnTypingOrActivity(immediate: true);
                }
            };

            // Hides the caret and stops both the pulse and the idle timer, so nothing blinks while
            // unfocused.
            _textBox.LostFocus += (s, e) =>
            {
                StopPulse();
                _typingIdleTimer?.Stop();
                if (_caret != null) _caret.Opacity = 0;
            };

            // TextChanging and TextChanged both restart the activity cycle, so each edit runs it
            // twice.
            _textBox.TextChanging += (s, e) =>
            {
                SuppressWindowsCaret();
                OnTypingOrActivity();
            };

            _textBox.TextChanged += (s, e) =>
            {
                SuppressWindowsCaret();
                OnTypingOrActivity();
            };

            _textBox.SelectionChanged += (s, e) =>
            {
                SuppressWindowsCaret();
                // If there is a selection range, hide our custom caret
                if (_textBox.SelectionLength > 0)
                {
                    StopPulse();
                    if (_caret != null) _caret.Opacity = 0;
                }
                else if (_textBox.FocusState != FocusState.Unfocused)
                {
                    OnTypingOrActivity();
                }
            };

            _textBox.KeyDown += (s, e) =>
            {
                SuppressWindowsCaret();
                OnTypingOrActivity();
            };

            // Pointer presses and releases use immediate positioning, so a click jumps the caret
            // instead of sliding it.
            _textBox.PointerPressed += (s, e) =>
            {
                SuppressWindowsCaret();
                OnTypingOrActivity(immediate: true);
            };

            _textBox.PointerReleased += (s, e) =>
            {
                SuppressWindowsCaret();
                OnTypingOrActivity(immediate: true);
            };

            _isInitialized = true;
        }
        catch
        {
            // Safely ignore if WinUI visual tree is not fully ready
        }
    }

    /// <summary>
    /// Asks CursorService to hide the native caret for the app window on every event; a zero handle
    /// skips it, and any exception is swallowed.
    /// </summary>
    private void SuppressWindowsCaret()
    {
        try
        {
            if (App.WindowHandle != nint.Zero)
            {
                CursorService.HideNativeCaret(App.WindowHandle);
            }
        }
        catch { }
    }

    /// <summary>
    /// Keeps the caret solid while activity continues; the pulse starts only after 450 ms without
    /// another call.
    /// </summary>
    private void OnTypingOrActivity(bool immediate = false)
    {
        if (_caret == null) return;

        // Hide custom caret and stop pulse if range is selected
        if (_textBox.SelectionLength > 0)
        {
            _caret.Opacity = 0;
            return;
        }

        StopPulse();
        _caret.Opacity = 1;

        UpdatePosition(immediate);

        // Stops the previous timer, so only the last activity's countdown can start the pulse.
        _typingIdleTimer?.Stop();
        _typingIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _typingIdleTimer.Tick += (s, e) =>
        {
            // One-shot: the tick stops its own timer and starts the pulse only if the box is still
            // focused with no selection.
            _typingIdleTimer.Stop();
            if (_textBox.FocusState != FocusState.Unfocused && _textBox.SelectionLength == 0)
            {
                StartPulse();
            }
        };
        _typingIdleTimer.Start();
    }

    private void UpdatePosition(bool immediate = false)
    {
        if (_caret == null || _caretTrans == null) return;
        try
        {
            // Example: FontSize 14 gives 17.5, which rounds to 18; FontSize 10 gives 12.5, which
            // rounds to 12, and the 16 minimum applies.
            double h = Math.Max(16.0, Math.Round(_textBox.FontSize * 1.25));
            // Fallback position for empty text or missing character rects. Centred content with
            // ActualHeight 32 and h 18 gives y = 7; otherwise y is Padding.Top + 2.
            double x = _textBox.Padding.Left + 2;
            double y = _textBox.VerticalContentAlignment == VerticalAlignment.Center && _textBox.ActualHeight > 0
                ? Math.Max(0, (_textBox.ActualHeight - h) / 2.0)
                : _textBox.Padding.Top + 2;

            if (!string.IsNullOrEmpty(_textBox.Text))
            {
                try
                {
                    int pos = _textBox.SelectionStart;
                    // At index 0 the caret sits on the leading edge of the first character.
                    if (pos == 0)
                    {
                        var rectStart = _textBox.GetRectFromCharacterIndex(0, false);
                        if (rectStart.Height > 0)
                        {
                            x = rectStart.X;
                            y = rectStart.Y + (rectStart.Height - h) / 2.0;
                        }
                    }
                    else
                    {
                        // Otherwise it uses the trailing edge of the character before the caret,
                        // clamped to the last index. E.g. "abc" with SelectionStart 3 reads index
                        // 2 and puts x at the right edge of 'c'.
                        int prevIdx = Math.Min(pos - 1, _textBox.Text.Length - 1);
                        var rect = _textBox.GetRectFromCharacterIndex(prevIdx, true);
                        if (rect.Height > 0)
                        {
                            x = rect.X + rect.Width;
                            // Centres a caret of height h on the character's line box.
                            y = rect.Y + (rect.Height - h) / 2.0;
                        }
                    }
                }
                catch { }
            }

            // Convert logical coordinates (relative to TextBox) to absolute visual coordinates relative to the Panel
            double finalX = x;
            double finalY = y;

            if (_hostPanel != null && _hostPanel != _textBox)
            {
                try
                {
                    // Converts from TextBox coordinates into the host panel's coordinates, because
                    // the caret is laid out in the panel, not the TextBox.
                    var transformed = _textBox
                        .TransformToVisual(_hostPanel)
                        .TransformPoint(new Windows.Foundation.Point(x, y));

                    finalX = transformed.X;
                    finalY = transformed.Y;

                    // Because we use RowSpan/ColumnSpan on the Grid, the caret is constrained
                    // inside the Grid's Padding box. We must subtract Padding to locate it.
                    if (_hostPanel is Grid grid)
                    {
                        // The spanned caret's origin is inside the Grid's padding, so the padding
                        // is removed from the panel-relative point.
                        finalX -= grid.Padding.Left;
                        finalY -= grid.Padding.Top;
                    }
                    else if (_hostPanel is StackPanel sp)
                    {
                        finalX -= sp.Padding.Left;
                        finalY -= sp.Padding.Top;
                    }
                }
                catch { }
            }

            // Height and Y are applied at once; only X is ever animated.
            _caret.Height = h;
            _caretTrans.Y = finalY;

            // To avoid wild diagonal leaps when zooming (where target Y and X change simultaneously),
            // only animate X (typing horizontal movement) and move Y instantly.
            bool isFarJump = Math.Abs(finalX - _caretTrans.X) > 50;

            // Jumps directly when asked to, when the caret is nearly invisible, or when the move
            // is over 50 px; e.g. X 10 to 80 is 70 and jumps.
            if (immediate || _caret.Opacity < 0.1 || isFarJump)
            {
                _moveStoryboard?.Stop();
                _moveStoryboard = null;
                _caretTrans.X = finalX;
            }
            else
            {
                // Reads the current, possibly mid-animation X before Stop, because stopping a
                // Storyboard resets the property to its base value. Writing it back keeps the
                // slide continuous.
                double startX = _caretTrans.X;

                _moveStoryboard?.Stop();
                _caretTrans.X = startX;

                _moveStoryboard = new Storyboard();

                // Slides X from its current spot to the target over 75 ms, fast at first and
                // slowing at the end.
                var animX = new DoubleAnimation
                {
                    From = startX,
                    To = finalX,
                    Duration = TimeSpan.FromMilliseconds(75),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    EnableDependentAnimation = true
                };

                Storyboard.SetTarget(animX, _caretTrans);
                Storyboard.SetTargetProperty(animX, "X");

                _moveStoryboard.Children.Add(animX);
                _moveStoryboard.Begin();
            }
        }
        catch { }
    }

    /// <summary>
    /// Fades opacity from 1 to 0 over 530 ms and back, repeating until StopPulse, so one blink
    /// cycle lasts 1060 ms.
    /// </summary>
    private void StartPulse()
    {
        if (_caret == null) return;
        // Stops any running pulse so at most one pulse Storyboard drives the opacity.
        StopPulse();

        try
        {
            _pulseStoryboard = new Storyboard();
            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(530),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                EnableDependentAnimation = true
            };

            Storyboard.SetTarget(anim, _caret);
            Storyboard.SetTargetProperty(anim, "Opacity");
            _pulseStoryboard.Children.Add(anim);
            _pulseStoryboard.Begin();
        }
        catch { }
    }

    /// <summary>
    /// Stopping the Storyboard returns Opacity to its last set value, which callers then set
    /// explicitly.
    /// </summary>
    private void StopPulse()
    {
        try
        {
            _pulseStoryboard?.Stop();
            _pulseStoryboard = null;
        }
        catch { }
    }

    /// <summary>
    /// Stops the pulse, the timer and any slide, but keeps the handlers and the caret Border.
    /// Because _isInitialized stays true, a later Loaded does not rebuild; the next focus or
    /// activity restarts everything.
    /// </summary>
    private void Teardown()
    {
        StopPulse();
        _typingIdleTimer?.Stop();
        _moveStoryboard?.Stop();
    }

    /// <summary>
    /// Recursively searches the visual children for a specific type.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search: each child is checked, then its whole subtree, before the next
        // sibling, and the first match wins.
        if (parent == null) return null;
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            T? result = FindVisualChild<T>(child);
            if (result != null) return result;
        }
        return null;
    }
}
