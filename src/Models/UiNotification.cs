/*
 * A toast request whose title, message, look and display time in milliseconds are fixed at
 * construction; the view model raises it through NotificationRequested.
 */
namespace ElsaNex.Models
{
    public sealed class UiNotification
    {
        public UiNotification(string title, string message, StatusKind kind, int durationMs)
        {
            Title = title;
            Message = message;
            Kind = kind;
            DurationMs = durationMs;
        }

        public string Title { get; private set; }
        public string Message { get; private set; }
        public StatusKind Kind { get; private set; }
        public int DurationMs { get; private set; }
    }
}
