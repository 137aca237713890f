/*
 * Fixed values of the tool and the settings read from the environment at each use: the Graph and
 * sign-in base URLs and the data folder where every store keeps its files.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CommonAPI
{
    public static class AllConstants
    {
        public static readonly string machineGuid = Environment.MachineName;
        public const int toolId = 33;
        public const int MailModuleId = 34;

        /// <summary>
        /// GRAPH_BASE_URL, or the public Graph endpoint; no trailing slash.
        /// </summary>
        public static string GraphUrl => Setting("GRAPH_BASE_URL", "https://graph.microsoft.com");

        /// <summary>
        /// LOGIN_BASE_URL, or the public sign-in endpoint; no trailing slash.
        /// </summary>
        public static string LoginUrl => Setting("LOGIN_BASE_URL", "https://login.microsoftonline.com");

        private static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return (string.IsNullOrEmpty(value) ? defaultValue : value).TrimEnd('/');
        }
    }

    public static class PathHelper
    {
        /// <summary>
        /// The back end is installed beside the front end, so the scheduled task starts it from
        /// this folder.
        /// </summary>
        public static string GetBackendExePath()
        {
            return Path.Combine(AppContext.BaseDirectory, "Backend.exe");
        }

        /// <summary>
        /// BACKUP_DATA_DIR, or a folder under the user's local application data; created on use.
        /// </summary>
        public static string GetDataPath()
        {
            string path = Environment.GetEnvironmentVariable("BACKUP_DATA_DIR");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Office365Backup");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class JsonConvertor
    {
        /// <summary>
        /// Returns error.message of a Graph error body, or the text itself when it is not one.
        /// </summary>
        public static string GetErrorMessage(string text)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("error", out JsonElement error) &&
                    error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("message", out JsonElement message))
                    return message.GetString();
            }
            catch (Exception) { }
            return text;
        }
    }
}
