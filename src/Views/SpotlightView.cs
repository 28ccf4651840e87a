using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace SoundyNative.Views;

public enum SpotlightResultType
{
    User,
    Track,
    Artist,
    Album,
    Playlist
}
