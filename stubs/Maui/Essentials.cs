// Stand-in for MAUI Essentials on this machine: folders under the folder that EVTATEC_DATA names,
// preferences in a JSON file there, a file picker that hands over the file EVTATEC_PICK_FILE names,
// and share and launcher calls that say on the console what they were asked to do.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        private static string Root => Environment.GetEnvironmentVariable("EVTATEC_DATA") is { Length: > 0 } root
            ? root
            : Path.Combine(Path.GetTempPath(), "evtatec");

        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "AppData")).FullName;

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "Cache")).FullName;

        internal static string SharedDirectory => Directory.CreateDirectory(Path.Combine(Root, "Shared")).FullName;
    }

    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue);

        void Set<T>(string key, T value);
    }

    public static class Preferences
    {
        public static IPreferences Default { get; } = new FilePreferences();

        /// <summary>Preferences kept in a JSON file in the app data folder.</summary>
        private sealed class FilePreferences : IPreferences
        {
            private readonly object gate = new();

            private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

            public T Get<T>(string key, T defaultValue)
            {
                lock (gate)
                {
                    // Any type that System.Text.Json can round-trip is accepted here, while MAUI's
                    // Preferences supports only a fixed set of simple types and throws for others.
                    return Load().TryGetValue(key, out var value) ? value.Deserialize<T>()! : defaultValue;
                }
            }

            public void Set<T>(string key, T value)
            {
                lock (gate)
                {
                    var values = Load();
                    // A null value is kept as JSON null, so a later Get returns null rather than
                    // its default; MAUI's Preferences removes the key instead.
                    values[key] = JsonSerializer.SerializeToElement(value);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                }
            }

            private static Dictionary<string, JsonElement> Load() => File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
    }

    public abstract class FileBase(string fullPath)
    {
        public string FullPath { get; } = fullPath;

        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ReadOnlyFile(string fullPath) : FileBase(fullPath);

    public class FileResult(string fullPath) : FileBase(fullPath);

    public class FilePickerFileType(IDictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>> fileTypes)
    {
        /// <summary>
        /// Always reads the WinUI entry, where MAUI reads the entry for the platform the app runs
        /// on.
        /// </summary>
        public IEnumerable<string> Value => fileTypes.TryGetValue(Microsoft.Maui.Devices.DevicePlatform.WinUI, out var types) ? types : [];
    }

    public class PickOptions
    {
        public FilePickerFileType? FileTypes { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileResult?> PickAsync(PickOptions? options = null);
    }

    public static class FilePicker
    {
        public static IFilePicker Default { get; } = new SettingFilePicker();

        /// <summary>Picks the file that EVTATEC_PICK_FILE names; cancels when it names none.</summary>
        private sealed class SettingFilePicker : IFilePicker
        {
            /// <summary>
            /// The options are ignored, so a file of any type comes back, unlike MAUI's picker,
            /// which offers only the listed types.
            /// </summary>
            public Task<FileResult?> PickAsync(PickOptions? options = null) =>
                Task.FromResult(Environment.GetEnvironmentVariable("EVTATEC_PICK_FILE") is { Length: > 0 } path && File.Exists(path)
                    ? new FileResult(Path.GetFullPath(path))
                    : null);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public class ShareFile(string fullPath, string? contentType = null) : FileBase(fullPath)
    {
        public string? ContentType { get; } = contentType;
    }

    public class ShareFileRequest(string title, ShareFile file)
    {
        public string Title { get; } = title;

        public ShareFile File { get; } = file;
    }

    public interface IShare
    {
        Task RequestAsync(ShareFileRequest request);
    }

    public static class Share
    {
        public static IShare Default { get; } = new FolderShare();

        /// <summary>Shares a file by copying it into the Shared folder and saying where it is.</summary>
        private sealed class FolderShare : IShare
        {
            public Task RequestAsync(ShareFileRequest request)
            {
                var destination = Path.Combine(FileSystem.SharedDirectory, request.File.FileName);
                File.Copy(request.File.FullPath, destination, true);
                Console.WriteLine($"Share: {request.Title} is at {destination}");
                return Task.CompletedTask;
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public class OpenFileRequest(string title, ReadOnlyFile file)
    {
        public string Title { get; } = title;

        public ReadOnlyFile File { get; } = file;
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(OpenFileRequest request);
    }

    public static class Launcher
    {
        public static ILauncher Default { get; } = new ConsoleLauncher();

        /// <summary>Opens nothing: says which file it was asked to open.</summary>
        private sealed class ConsoleLauncher : ILauncher
        {
            public Task<bool> OpenAsync(OpenFileRequest request)
            {
                Console.WriteLine($"Launcher: asked to open {request.File.FullPath}");
                return Task.FromResult(true);
            }
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");

        public static DevicePlatform iOS { get; } = new("iOS");

        public static DevicePlatform WinUI { get; } = new("WinUI");

        public override string ToString() => Name;
    }

    public interface IDeviceInfo
    {
        DevicePlatform Platform { get; }

        string VersionString { get; }

        string Manufacturer { get; }

        string Model { get; }
    }

    public static class DeviceInfo
    {
        public static IDeviceInfo Current { get; } = new ThisMachine();

        /// <summary>This machine, described by the runtime.</summary>
        private sealed class ThisMachine : IDeviceInfo
        {
            public DevicePlatform Platform => DevicePlatform.WinUI;

            public string VersionString => Environment.OSVersion.Version.ToString();

            /// <summary>
            /// Gives the OS description and the machine name, where MAUI on Windows reports the
            /// maker and model of the hardware.
            /// </summary>
            public string Manufacturer => RuntimeInformation.OSDescription;

            public string Model => Environment.MachineName;
        }
    }
}
