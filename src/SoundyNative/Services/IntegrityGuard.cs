using System;
using System.IO;
using System.Reflection;

namespace SoundyNative.Services;

/// <summary>
/// Первая проверка при запуске: в папке установки лежит сборка самого приложения, и это та же
/// сборка, что сейчас выполняется (не подменённая и не чужая). Без ключей, лицензий и сети.
/// </summary>
public static class IntegrityGuard
{
    public static void Initialize()
    {
        var running = typeof(IntegrityGuard).Assembly.GetName();
        var installed = Path.Combine(AppContext.BaseDirectory, running.Name + ".dll");
        AssemblyName? onDisk = null;
        try { onDisk = AssemblyName.GetAssemblyName(installed); } catch { }
        if (onDisk == null || onDisk.Name != running.Name || onDisk.Version != running.Version)
        {
            App.AppLog("IntegrityGuard: installation is damaged, " + installed + " is missing or not this build");
            throw new InvalidOperationException("Soundy installation is damaged: reinstall the app.");
        }
    }
}
