/*
 * Holds the app's process-wide appearance state: the active theme name, an album-derived ambient
 * color, and the accent color derived from persisted settings. Theme, preset and ambient changes
 * all write through to SettingsService.Settings and then follow the same refresh order: save when
 * needed, rebuild the slider brushes in the application resources, then raise the change events.
 * GetAccentColor is the single place that resolves the accent, so the brush getters and the
 * resource refresh always agree. Initialize is meant to run before the other members are relied
 * on, since CurrentTheme reads "Dark" until then.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using System;
using System.Globalization;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace SoundyNative.Services
{
    public static class ThemeService
    {
        public static readonly Color PinkAccentColor = Color.FromArgb(255, 244, 166, 184);
        /// <summary>
        /// Same pink as the accent at alpha 48 of 255 (about 19% opacity), for soft halos behind
        /// pink elements.
        /// </summary>
        public static readonly Color PinkGlowColor = Color.FromArgb(48, 244, 166, 184);
        public static readonly Color PinkHoverColor = Color.FromArgb(255, 255, 182, 198);

        public static readonly Color WhiteAccentColor = Colors.White;
        /// <summary>
        /// White at alpha 32 of 255 (about 13% opacity), the glow counterpart of the white accent.
        /// </summary>
        public static readonly Color WhiteGlowColor = Color.FromArgb(32, 255, 255, 255);

        /// <summary>
        /// Always one of "Dark", "Light", "Pink", "OLED" or "System" after any setter here runs,
        /// apart from ApplyPreset, which copies the preset's Theme value as is.
        /// </summary>
        public static string CurrentTheme { get; private set; } = "Dark";
        public static bool IsPink => CurrentTheme.Equals("Pink", StringComparison.OrdinalIgnoreCase);
        public static bool IsLight => CurrentTheme.Equals("Light", StringComparison.OrdinalIgnoreCase);
        public static bool IsOled => CurrentTheme.Equals("OLED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Carries the canonical theme name; raised by SetTheme and ApplyPreset, not by Initialize
        /// or ambient updates.
        /// </summary>
        public static event Action<string>? ThemeChanged;
        /// <summary>
        /// Raised after every brush refresh, so listeners can re-read GetAccentColor,
        /// GetCornerRadius and the settings.
        /// </summary>
        public static event Action? AppearanceChanged;

        public static void Initialize()
        {
            var initialSettings = SettingsService.Settings;
            // Records whether any enforced value differs before overwriting, so the settings file
            // is written only when something actually changes; AccentIntensity is overwritten but
            // not part of this check.
            bool changed = !string.Equals(initialSettings.Theme, "OLED", StringComparison.OrdinalIgnoreCase) ||
                           !string.Equals(initialSettings.CurrentPreset, "Mono", StringComparison.OrdinalIgnoreCase) ||
                           !string.Equals(initialSettings.AccentColor, "#FFFFFF", StringComparison.OrdinalIgnoreCase) ||
                           initialSettings.AccentFromAlbum ||
                           !string.Equals(initialSettings.BackgroundType, "None", StringComparison.OrdinalIgnoreCase) ||
                           initialSettings.BackgroundIntensity != 100;

            initialSettings.Theme = "OLED";
            initialSettings.CurrentPreset = "Mono";
            initialSettings.AccentColor = "#FFFFFF";
            initialSettings.AccentIntensity = "Standard";
            initialSettings.AccentFromAlbum = false;
            initialSettings.BackgroundType = "None";
            initialSettings.BackgroundIntensity = 100;

            if (changed) SettingsService.Save();

            // Maps the theme value now in settings to a canonical name, with "Rose" as an alias
            // for Pink and any unrecognised value falling back to Dark.
            var saved = SettingsService.Settings.Theme;
            if (string.Equals(saved, "Pink", StringComparison.OrdinalIgnoreCase) || string.Equals(saved, "Rose", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "Pink";
            else if (string.Equals(saved, "Light", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "Light";
            else if (string.Equals(saved, "OLED", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "OLED";
            else if (string.Equals(saved, "System", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "System";
            else
                CurrentTheme = "Dark";

            // Only AppearanceChanged is raised here, not ThemeChanged.
            ApplyBrushes();
            AppearanceChanged?.Invoke();
        }

        public static void SetTheme(string theme)
        {
            // Normalize input — handle localized theme names
            if (theme.Contains("Pink", StringComparison.OrdinalIgnoreCase) ||
                theme.Contains("Rose", StringComparison.OrdinalIgnoreCase) ||
                theme.Contains("розов", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "Pink";
            else if (theme.Contains("Light", StringComparison.OrdinalIgnoreCase) ||
                     theme.Contains("Светл", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "Light";
            else if (theme.Contains("OLED", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "OLED";
            else if (theme.Contains("System", StringComparison.OrdinalIgnoreCase) ||
                     theme.Contains("Систем", StringComparison.OrdinalIgnoreCase))
                CurrentTheme = "System";
            else
                CurrentTheme = "Dark";

            // The canonical name, not the raw label, is persisted, so later reads by Initialize
            // see an English name.
            SettingsService.Settings.Theme = CurrentTheme;
            SettingsService.Save();
            ApplyBrushes();
            ThemeChanged?.Invoke(CurrentTheme);
            AppearanceChanged?.Invoke();
        }

        public static void SetAmbientColor(Color color)
        {
            // The early return happens before the color is stored, so a cover color received while
            // in OLED or Mono is not remembered for a later switch away.
            if (IsOled || string.Equals(SettingsService.Settings.CurrentPreset, "Mono", StringComparison.OrdinalIgnoreCase))
                return; // OLED and Mono ignore ambient color

            _ambientColor = color;

            // Trigger a full style refresh if ambient mode is active or AccentFromAlbum is enabled
            if (string.Equals(SettingsService.Settings.CurrentPreset, "Ambient", StringComparison.OrdinalIgnoreCase) ||
                SettingsService.Settings.AccentFromAlbum)
            {
                ApplyBrushes();
                AppearanceChanged?.Invoke();
            }
        }

        /// <summary>
        /// Accepts RRGGBB as opaque and AARRGGBB with explicit alpha, with or without a leading '#'
        /// and surrounding spaces: "#FA2D48" gives (255, 250, 45, 72). Empty input, any other
        /// length, or non-hex digits, whose parse exception is caught below, all return the
        /// fallback.
        /// </summary>
        public static Color ParseHexColor(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            hex = hex.Trim().TrimStart('#');
            try
            {
                if (hex.Length == 6)
                {
                    byte r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                    return Color.FromArgb(255, r, g, b);
                }
                if (hex.Length == 8)
                {
                    byte a = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                    byte r = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(hex.Substring(6, 2), NumberStyles.HexNumber);
                    return Color.FromArgb(a, r, g, b);
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Precedence is OLED or Mono first (white), then Pink (fixed pink), then Ambient or
        /// AccentFromAlbum (cover color), and only then the stored hex with the intensity
        /// adjustment. So Pink ignores album colors and OLED ignores everything else.
        /// </summary>
        public static Color GetAccentColor()
        {
            var preset = SettingsService.Settings.CurrentPreset ?? "Pure";

            if (IsOled || string.Equals(preset, "Mono", StringComparison.OrdinalIgnoreCase))
                return Colors.White;

            if (IsPink)
                return PinkAccentColor;

            Color baseColor;

            // Ambient or AccentFromAlbum: use the color taken from the current cover
            if (string.Equals(preset, "Ambient", StringComparison.OrdinalIgnoreCase) || SettingsService.Settings.AccentFromAlbum)
                return _ambientColor ?? CoverColorAnalyzer.Neutral;

            baseColor = ParseHexColor(SettingsService.Settings.AccentColor ?? "#FA2D48", Color.FromArgb(255, 250, 45, 72));
            string intensity = SettingsService.Settings.AccentIntensity ?? "Standard";

            if (intensity.Equals("Muted", StringComparison.OrdinalIgnoreCase))
            {
                // Gray mix
                byte gray = (byte)((0.299 * baseColor.R) + (0.587 * baseColor.G) + (0.114 * baseColor.B));
                byte r = (byte)((baseColor.R + gray) / 2);
                byte g = (byte)((baseColor.G + gray) / 2);
                byte b = (byte)((baseColor.B + gray) / 2);
                return Color.FromArgb(baseColor.A, r, g, b);
            }
            if (intensity.Equals("Saturated", StringComparison.OrdinalIgnoreCase))
            {
                // Boost saturation roughly
                byte r = (byte)Math.Clamp((int)(baseColor.R * 1.15), 0, 255);
                byte g = (byte)Math.Clamp((int)(baseColor.G * 1.15), 0, 255);
                byte b = (byte)Math.Clamp((int)(baseColor.B * 1.15), 0, 255);
                return Color.FromArgb(baseColor.A, r, g, b);
            }

            return baseColor;
        }

        public static SolidColorBrush GetAccentBrush()
        {
            // A new brush is created on every call, so callers holding an earlier brush do not see
            // later accent changes.
            return new SolidColorBrush(GetAccentColor());
        }

        public static SolidColorBrush GetAccentGlowBrush()
        {
            var accent = GetAccentColor();
            // Accent at alpha 50 of 255, about 20% opacity, regardless of the accent's own alpha.
            return new SolidColorBrush(Color.FromArgb(50, accent.R, accent.G, accent.B));
        }

        public static Microsoft.UI.Xaml.CornerRadius GetCornerRadius(double multiplier = 1.0)
        {
            var radius = SettingsService.Settings.BorderRadius;
            // Applies the same scaled radius to all four corners: BorderRadius 16 with multiplier
            // 0.5 gives 8.
            return new Microsoft.UI.Xaml.CornerRadius(radius * multiplier);
        }

        public static void ApplyPreset(string presetName)
        {
            var settings = SettingsService.Settings;
            // The name is stored even if it matches no case below; the switch is case-sensitive,
            // so an unknown or differently cased name leaves the other settings unchanged but
            // still saves and refreshes.
            settings.CurrentPreset = presetName;

            switch (presetName)
            {
                // Pure and Studio do not set BackgroundIntensity, and only Mono resets
                // AccentFromAlbum, so those values carry over from whatever was active before.
                case "Pure":
                    settings.Theme = "Dark";
                    settings.AccentColor = "#FFFFFF";
                    settings.AccentIntensity = "Standard";
                    settings.Contrast = "Standard";
                    settings.BorderRadius = 0;
                    settings.UiDensity = "Compact";
                    settings.BackgroundType = "None";
                    settings.PlayerViewMode = "Minimal";
                    settings.VisualEffectsAnimations = "Reduced";
                    settings.VisualEffectsBlur = "Off";
                    break;

                case "Midnight":
                    settings.Theme = "OLED";
                    settings.AccentColor = "#A855F7";
                    settings.AccentIntensity = "Saturated";
                    settings.Contrast = "High";
                    settings.BorderRadius = 16;
                    settings.UiDensity = "Standard";
                    settings.BackgroundType = "Solid";
                    settings.BackgroundIntensity = 50;
                    settings.PlayerViewMode = "Immersive";
                    settings.VisualEffectsAnimations = "Full";
                    settings.VisualEffectsBlur = "High";
                    break;

                case "Studio":
                    settings.Theme = "Dark";
                    settings.AccentColor = "#94A3B8";
                    settings.AccentIntensity = "Muted";
                    settings.Contrast = "Standard";
                    settings.BorderRadius = 8;
                    settings.UiDensity = "Compact";
                    settings.BackgroundType = "Solid";
                    settings.PlayerViewMode = "Classic";
                    settings.VisualEffectsAnimations = "Reduced";
                    settings.VisualEffectsBlur = "Low";
                    break;

                case "Vibrant":
                    settings.Theme = "Dark";
                    settings.AccentColor = "#EC4899";
                    settings.AccentIntensity = "Saturated";
                    settings.Contrast = "High";
                    settings.BorderRadius = 24;
                    settings.UiDensity = "Spacious";
                    settings.BackgroundType = "Gradient";
                    settings.BackgroundIntensity = 65;
                    settings.PlayerViewMode = "Classic";
                    settings.VisualEffectsAnimations = "Full";
                    settings.VisualEffectsBlur = "High";
                    break;

                case "Mono":
                    settings.Theme = "OLED";
                    settings.AccentColor = "#FFFFFF";
                    settings.AccentIntensity = "Standard";
                    settings.Contrast = "High";
                    settings.BorderRadius = 8;
                    settings.UiDensity = "Standard";
                    settings.BackgroundType = "None";
                    settings.BackgroundIntensity = 100;
                    settings.AccentFromAlbum = false;
                    settings.PlayerViewMode = "Focus";
                    settings.VisualEffectsAnimations = "Reduced";
                    settings.VisualEffectsBlur = "Low";
                    break;

                case "Ambient":
                    settings.Theme = "Dark";
                    settings.AccentColor = "#FA2D48";
                    settings.AccentIntensity = "Standard";
                    settings.Contrast = "Standard";
                    settings.BorderRadius = 16;
                    settings.UiDensity = "Standard";
                    settings.BackgroundType = "Gradient";
                    settings.BackgroundIntensity = 70;
                    settings.PlayerViewMode = "Immersive";
                    settings.VisualEffectsAnimations = "Full";
                    settings.VisualEffectsBlur = "High";
                    break;
            }

            SettingsService.Save();
            
            // Sync CurrentTheme with preset's theme
            CurrentTheme = settings.Theme;
            ApplyBrushes();
            ThemeChanged?.Invoke(CurrentTheme);
            AppearanceChanged?.Invoke();
        }

        /// <summary>
        /// For callers that change settings directly, so the slider brushes and listeners catch up
        /// without a theme change.
        /// </summary>
        public static void NotifyAppearanceChanged()
        {
            ApplyBrushes();
            AppearanceChanged?.Invoke();
        }

        /// <summary>
        /// Null until SetAmbientColor stores a cover color; it lives only in memory and is never
        /// persisted.
        /// </summary>
        private static Color? _ambientColor;

        private static void ApplyBrushes()
        {
            try
            {
                var accent = GetAccentColor();
                var accentBrush = new SolidColorBrush(accent);
                // Hover variant adds 25 to each channel, capped at 255, and is forced opaque:
                // (250, 45, 72) becomes (255, 70, 97), and white stays white.
                var accentLighter = new SolidColorBrush(Color.FromArgb(255, (byte)Math.Min(255, accent.R + 25), (byte)Math.Min(255, accent.G + 25), (byte)Math.Min(255, accent.B + 25)));

                // Update the application resources if available
                if (Microsoft.UI.Xaml.Application.Current?.Resources != null)
                {
                    // Replacing these keys on the application resources restyles the slider value
                    // fill and thumb wherever the controls look them up from there.
                    Microsoft.UI.Xaml.Application.Current.Resources["SliderTrackValueFill"] = accentBrush;
                    Microsoft.UI.Xaml.Application.Current.Resources["SliderTrackValueFillPointerOver"] = accentLighter;
                    Microsoft.UI.Xaml.Application.Current.Resources["SliderThumbBackground"] = accentBrush;
                    Microsoft.UI.Xaml.Application.Current.Resources["SliderThumbBackgroundPointerOver"] = accentLighter;
                }
            }
            catch { }
        }
    }
}
