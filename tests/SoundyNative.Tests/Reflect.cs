using System.Reflection;

namespace SoundyNative.Tests;

/// <summary>Calls a private static member of the app, for rules that only a private method holds.</summary>
internal static class Reflect
{
    public static object? Call(Type type, string method, params object?[] args)
        => type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    public static void Set(Type type, string field, object? value)
        => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
}
