/*
 * Counts app launches and decides whether onboarding tips are shown: only when the stored launch
 * count is at most 1 and the ShowTips setting is on, and each tip key only once per process run.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Hosting;
using Windows.Foundation;
using Windows.UI;

namespace SoundyNative.Services;

public static class OnboardingService
{
    public static void Initialize()
    {
        // The guard keeps repeated calls in one run from counting the launch more than once.
        if (_initialized) return;
        _initialized = true;

        SettingsService.Settings.LaunchCount++;
        SettingsService.Save();
    }
    
    public static bool ShouldShowTips
    {
        get
        {
            // A stored count of 0 becomes 1 on the first launch, so tips show; on the next launch
            // it reaches 2 and tips stop.
            if (SettingsService.Settings.LaunchCount > 1) return false;
            return SettingsService.Settings.ShowTips;
        }
    }
    
    public static bool ShouldShowTip(string tipKey)
    {
        if (!ShouldShowTips) return false;
        if (_shownTipsThisSession.Contains(tipKey)) return false;
        return true;
    }
    
    public static void MarkTipShown(string tipKey)
    {
        _shownTipsThisSession.Add(tipKey);
    }
    
    private static readonly HashSet<string> _shownTipsThisSession = new HashSet<string>();
    private static bool _initialized = false;
}
