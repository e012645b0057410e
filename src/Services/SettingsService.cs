/*
 * Loads appsettings.json once, at construction; a missing file, or content that deserializes to
 * null, yields the defaults. The class has no method that writes settings back.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ElsaNex.Services
{
    public sealed class SettingsService
    {
        public SettingsService(string path)
        {
            Current = File.Exists(path)
                ? JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new AppSettings()
                : new AppSettings();
        }

        public AppSettings Current { get; private set; }
    }
}
