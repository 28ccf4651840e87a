/*
 * Shows a glyph as a monochrome bitmap loaded from the app package's glyphs_white folder, tinted
 * with the control's Foreground, at a square size given by the Size property. Changes to Symbol
 * and to Foreground both go through UpdateIcon, which replaces the bitmap source and the tint,
 * while Size changes resize the control and its inner BitmapIcon together. GetSymbolName maps each
 * SfSymbol value to a PNG file name, and the static CreateIconElement reuses that mapping to build
 * a standalone IconElement without creating an SfIcon.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using System;

namespace SoundyNative.Controls
{
    /// <summary>
    /// A UserControl whose only content is one BitmapIcon; the pointer motion helpers find and
    /// scale instances of this type.
    /// </summary>
    public sealed class SfIcon : UserControl
    {
        /// <summary>
        /// Created once in the constructor and kept; UpdateIcon only replaces its UriSource and
        /// Foreground.
        /// </summary>
        private readonly BitmapIcon _glyph;

        /// <summary>
        /// Setting a value equal to the current one raises no callback, so UpdateIcon runs only
        /// when the symbol really changes.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty =
            DependencyProperty.Register(nameof(Symbol), typeof(SfSymbol), typeof(SfIcon),
                new PropertyMetadata(SfSymbol.House, OnSymbolChanged));

        /// <summary>
        /// A default value never raises OnSizeChanged, which is why the constructor sets the 16×16
        /// size that matches this default itself.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(double), typeof(SfIcon),
                new PropertyMetadata(16d, OnSizeChanged));

        public SfSymbol Symbol
        {
            get => (SfSymbol)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public SfIcon()
        {
            // With ShowAsMonochrome only the image's alpha shape is drawn, painted with the
            // Foreground brush, so the PNG's own colors do not show.
            _glyph = new BitmapIcon { ShowAsMonochrome = true };
            Width = Height = 16;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            UseLayoutRounding = true;
            Content = _glyph;
            // Foreground is declared on Control rather than here, so a registered callback, not
            // property metadata, is what re-runs UpdateIcon when it changes.
            RegisterPropertyChangedCallback(ForegroundProperty, (_, _) => UpdateIcon());
            // Loads the default House glyph, since the Symbol default never triggers
            // OnSymbolChanged.
            UpdateIcon();
        }

        private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SfIcon icon) icon.UpdateIcon();
        }

        private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The type check guards the unboxing of NewValue; Size 24 makes both the control and
            // the inner glyph 24×24.
            if (d is SfIcon icon && e.NewValue is double size)
            {
                icon.Width = icon.Height = size;
                icon._glyph.Width = icon._glyph.Height = size;
            }
        }

        private void UpdateIcon()
        {
            _glyph.UriSource = new Uri("ms-appx:///Assets/glyphs_white/" + GetSymbolName(Symbol) + ".png");
            // A null Foreground falls back to a new white brush on each call.
            _glyph.Foreground = Foreground ?? new SolidColorBrush(Colors.White);
        }

        private static string GetSymbolName(SfSymbol symbol)
        {
            // Several values share a file: HouseOutline and Home both give house, Compass and
            // Discover give safari, RectangleStack and MusicNoteList give music.note.list. Any
            // value with no arm here, including a numeric cast to the enum, falls back to
            // house.fill, the same image as the House default.
            return symbol switch
            {
                SfSymbol.House => "house.fill",
                SfSymbol.HouseOutline => "house",
                SfSymbol.FolderOutline => "folder",
                SfSymbol.SquareGrid2x2 => "square.grid.2x2",
                SfSymbol.MagnifyingGlass => "magnifyingglass",
                SfSymbol.RectangleStack => "music.note.list",
                SfSymbol.Waveform => "waveform",
                SfSymbol.Heart => "heart",
                SfSymbol.HeartFill => "heart.fill",
                SfSymbol.Clock => "clock",
                SfSymbol.Plus => "plus",
                SfSymbol.SidebarLeft => "sidebar.left",
                SfSymbol.ChevronLeft => "chevron.left",
                SfSymbol.ChevronRight => "chevron.right",
                SfSymbol.ChevronDown => "chevron.down",
                SfSymbol.ThumbsDown => "hand.thumbsdown",
                SfSymbol.ThumbsDownFill => "hand.thumbsdown.fill",
                SfSymbol.Gearshape => "gear",
                SfSymbol.Shuffle => "shuffle",
                SfSymbol.BackwardEnd => "backward.end.fill",
                SfSymbol.Play => "play.fill",
                SfSymbol.Pause => "pause.fill",
                SfSymbol.ForwardEnd => "forward.end.fill",
                SfSymbol.Repeat => "repeat",
                SfSymbol.SpeakerWave2 => "speaker.2.fill",
                SfSymbol.SpeakerWave1 => "speaker.1.fill",
                SfSymbol.SpeakerSlash => "speaker.slash.fill",
                SfSymbol.ListBullet => "list.bullet",
                SfSymbol.Fullscreen => "arrow.up.left.and.arrow.down.right",
                SfSymbol.BackToWindow => "arrow.down.right.and.arrow.up.left",
                SfSymbol.Xmark => "xmark",
                SfSymbol.Ellipsis => "ellipsis",
                SfSymbol.ArrowDown => "arrow.down",
                SfSymbol.ArrowUp => "arrow.up",
                SfSymbol.Sparkles => "sparkles",
                SfSymbol.Trash => "trash",
                SfSymbol.MusicNote => "music.note",
                SfSymbol.Folder => "folder.fill",
                SfSymbol.Sync => "arrow.clockwise",
                SfSymbol.Person => "person.fill",
                SfSymbol.MusicMic => "mic.fill",
                SfSymbol.SquareStack3D => "square.stack.3d.up",
                SfSymbol.SquareStack => "square.stack",
                SfSymbol.CloudFill => "cloud.fill",
                SfSymbol.Sliders => "slider.horizontal.3",
                SfSymbol.Envelope => "envelope.fill",
                SfSymbol.Lock => "lock.fill",
                SfSymbol.LockShield => "lock.shield.fill",
                SfSymbol.Eye => "eye",
                SfSymbol.EyeSlash => "eye.slash",
                SfSymbol.ExclamationCircle => "exclamationmark.circle.fill",
                SfSymbol.ArrowRight => "arrow.right",
                SfSymbol.Checkmark => "checkmark",
                SfSymbol.ArrowDownCircle => "arrow.down.circle.fill",
                SfSymbol.ArrowUpRight => "arrow.up.right.square",
                SfSymbol.BoltFill => "bolt.fill",
                SfSymbol.StarFill => "star.fill",
                SfSymbol.Bell => "bell",
                SfSymbol.Message => "message.fill",
                SfSymbol.Paperclip => "paperclip",
                SfSymbol.Paperplane => "paperplane.fill",
                SfSymbol.Pencil => "pencil",
                SfSymbol.Pin => "pin",
                SfSymbol.PinFill => "pin.fill",
                SfSymbol.Compass => "safari",
                SfSymbol.CompassFill => "safari.fill",
                SfSymbol.Home => "house",
                SfSymbol.HomeFill => "house.fill",
                SfSymbol.Discover => "safari",
                SfSymbol.DiscoverFill => "safari.fill",
                SfSymbol.Library => "square.stack",
                SfSymbol.LibraryFill => "square.stack.fill",
                SfSymbol.HeartFilled => "heart.fill",
                SfSymbol.Star => "star",
                SfSymbol.StarFilled => "star.fill",
                SfSymbol.PlayFilled => "play.fill",
                SfSymbol.PauseFilled => "pause.fill",
                SfSymbol.Download => "arrow.down.circle",
                SfSymbol.ArrowDownCircleFill => "arrow.down.circle.fill",
                SfSymbol.MusicNoteList => "music.note.list",
                SfSymbol.SpeakerZzz => "speaker.zzz.fill",
                _ => "house.fill"
            };
        }

        /// <summary>
        /// Uses the same asset path, monochrome setting and white fallback as UpdateIcon, but the
        /// result has no link to any SfIcon, so Symbol, Size or Foreground set on an SfIcon have no
        /// effect on it, and no size is set here.
        /// </summary>
        public static IconElement CreateIconElement(SfSymbol symbol, Brush? foreground = null)
        {
            return new IconSourceElement
            {
                IconSource = new BitmapIconSource
                {
                    UriSource = new Uri("ms-appx:///Assets/glyphs_white/" + GetSymbolName(symbol) + ".png"),
                    ShowAsMonochrome = true,
                    Foreground = foreground ?? new SolidColorBrush(Colors.White)
                }
            };
        }
    }
}
