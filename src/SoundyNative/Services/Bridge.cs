/*
 * Declares an immutable record for a resolved stream: its URL, local and server-route flags, and a
 * UTC expiry time.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SoundyNative.Services;

public sealed record ResolvedStream(string Url, bool IsLocal, bool ViaServer, DateTime ExpiresUtc);
