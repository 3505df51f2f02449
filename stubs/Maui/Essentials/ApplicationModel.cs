// Stand-in for MAUI Essentials' DeviceInfo, Launcher and AppTheme on Linux. There is no desktop
// session to hand a URI to: Launcher writes it to the console.
namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Linux { get; } = new("Linux");
        public override string ToString() => Name;
    }

    public interface IDeviceInfo
    {
        DevicePlatform Platform { get; }
    }

    public static class DeviceInfo
    {
        public static IDeviceInfo Current { get; } = new LinuxDeviceInfo();

        private sealed class LinuxDeviceInfo : IDeviceInfo
        {
            public DevicePlatform Platform => DevicePlatform.Linux;
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme
    {
        Light,
        Dark
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
        Task<bool> OpenAsync(string uri);
    }

    public static class Launcher
    {
        public static ILauncher Default { get; } = new ConsoleLauncher();

        private sealed class ConsoleLauncher : ILauncher
        {
            public Task<bool> OpenAsync(Uri uri) => OpenAsync(uri.AbsoluteUri);

            public Task<bool> OpenAsync(string uri)
            {
                Console.WriteLine($"[LAUNCHER] open {uri}");
                // The result is true for every URI, where MAUI's result tells whether the URI
                // could be opened.
                return Task.FromResult(true);
            }
        }
    }
}
