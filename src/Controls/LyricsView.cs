using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.Models;
using SoundyNative.Services;
using Windows.Foundation;
using Windows.UI;

namespace SoundyNative.Controls;

public enum LyricsAnimStyle
{
    Fade,
    WordByWord,
    LetterByLetter,
    SlideUp,
    FadeScale,
    BlurSharp,
    Karaoke,
    Wave,
    Bounce
}
