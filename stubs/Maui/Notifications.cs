// Stand-in for the Windows notification calls the app makes: toasts scheduled and shown go into
// notifications.json in the app data folder (when, title, body, launch argument) instead of the
// Action Center; scheduled ones stay there until removed.
using System.Text.Json;
using Windows.Data.Xml.Dom;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument document = new();

        public void LoadXml(string xml) => document.LoadXml(xml);

        public string GetXml() => document.OuterXml;

        internal string Attribute(string name) => document.DocumentElement?.GetAttribute(name) ?? string.Empty;

        internal IReadOnlyList<string> Texts() =>
            document.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(node => node.InnerText).ToList();
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled,
        DisabledForApplication,
        DisabledForUser,
        DisabledByGroupPolicy,
        DisabledByManifest,
    }

    public class ToastNotification(XmlDocument content)
    {
        public XmlDocument Content { get; } = content;
    }

    public class ScheduledToastNotification(XmlDocument content, DateTimeOffset deliveryTime)
    {
        public XmlDocument Content { get; } = content;

        public DateTimeOffset DeliveryTime { get; } = deliveryTime;

        public string Id { get; set; } = string.Empty;
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier() => new();
    }

    public sealed class ToastNotifier
    {
        private static readonly object Gate = new();

        private static string FilePath => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "notifications.json");

        /// <summary>Notifications are on for the app here.</summary>
        public NotificationSetting Setting => NotificationSetting.Enabled;

        public IReadOnlyList<ScheduledToastNotification> GetScheduledToastNotifications() =>
            Load().Where(n => n.Scheduled).Select(n =>
            {
                var xml = new XmlDocument();
                xml.LoadXml(n.Xml);
                return new ScheduledToastNotification(xml, n.At) { Id = n.Id };
            }).ToList();

        public void AddToSchedule(ScheduledToastNotification notification)
        {
            if (notification.DeliveryTime <= DateTimeOffset.Now)
            {
                throw new ArgumentException("The delivery time has passed.", nameof(notification));
            }

            Write(Entry(notification.Content, notification.DeliveryTime, true));
        }

        public void RemoveFromSchedule(ScheduledToastNotification notification) =>
            Change(entries => entries.RemoveAll(n => n.Scheduled && n.Id == notification.Id));

        public void Show(ToastNotification notification) => Write(Entry(notification.Content, DateTimeOffset.Now, false));

        private static Stored Entry(XmlDocument content, DateTimeOffset at, bool scheduled)
        {
            var texts = content.Texts();
            // A fresh Id is drawn for each entry and any Id the caller set is dropped, so only
            // notifications read back through GetScheduledToastNotifications can be removed;
            // Windows keeps the Id the caller set.
            return new Stored(Guid.NewGuid().ToString("N"), scheduled, at, texts.ElementAtOrDefault(0) ?? string.Empty,
                texts.ElementAtOrDefault(1) ?? string.Empty, content.Attribute("launch"), content.GetXml());
        }

        private static void Write(Stored entry) => Change(entries => entries.Add(entry));

        private static void Change(Action<List<Stored>> change)
        {
            lock (Gate)
            {
                var entries = Load();
                change(entries);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private static List<Stored> Load()
        {
            lock (Gate)
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Stored>>(File.ReadAllText(FilePath)) ?? [] : [];
            }
        }

        private sealed record Stored(string Id, bool Scheduled, DateTimeOffset At, string Title, string Body, string Launch, string Xml);
    }
}

namespace Microsoft.Windows.AppNotifications
{
    public sealed class AppNotificationManager
    {
        public static AppNotificationManager Default { get; } = new();

        /// <summary>A click on a notification activates this process here: there is nothing to register.</summary>
        public void Register()
        {
        }
    }
}
