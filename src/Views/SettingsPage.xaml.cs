/*
 * Holds the settings page's instance state as plain fields: boolean flags, a column count starting
 * at zero, a storyboard, a status handler delegate, a SoundCloud account status, and the registry
 * location and value name used for starting with Windows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using SoundyNative.Services;
using System;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using Windows.Media;
using Windows.Media.Core;
using Windows.System;
using Windows.UI;
using SoundyNative.Controls;
using SoundyNative.ViewModels;
using System.IO.Compression;
using Windows.Storage;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SoundyNative.Views
{
    public sealed partial class SettingsPage : Page
{
    private bool _isUpdatingLaunchSwitch;
    private bool _isUpdatingAccentPicker;

    private bool _isLoadingOutputDevices;
    private bool _outputDevicesLoaded;
    private int _settingsDashboardColumns = 0;
    private bool _saveBarShown = false;
    private Storyboard _settingsCategoryTransition;

    /// <summary>
    /// Path relative to a registry hive; Windows starts the programs listed as values under this
    /// Run key when the user signs in.
    /// </summary>
    private const string StartupRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Name of the value under the Run key; changing it would leave any entry written under the old
    /// name unfound.
    /// </summary>
    private const string StartupValueName = "Soundy";
    private Action<string> _autoEqStatusHandler;
    private bool _suppressBandEvents;
    private bool _zapretStratInit;
    private SoundCloudAccount.Status _sc;
    private bool _styleListNeedsRefresh;
    private bool _scBusy;
    }
}
