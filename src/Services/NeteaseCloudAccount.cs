using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoundyNative.Services;
