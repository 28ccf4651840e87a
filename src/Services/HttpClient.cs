using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SoundyNative.Services;

public enum NetworkRoute
{
    Direct,
    System,
    BuiltIn,
    Custom
}
