/*
 * Reads and writes one XML file of the data path through XmlSerializer. All stores go through it,
 * and one lock serialises their reads and writes, so tasks of one job can share a file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    internal static class XmlStore
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// Folder and file name are relative to the data path; unsafe characters become '_'.
        /// </summary>
        public static string FilePath(string folder, string name)
        {
            string safeName = string.Join("_", (name ?? "").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(PathHelper.GetDataPath(), folder, safeName + ".xml");
        }

        /// <summary>
        /// The stored value, or default when the file does not exist.
        /// </summary>
        public static T Load<T>(string path)
        {
            lock (s_lock)
            {
                if (!File.Exists(path))
                    return default;
                using FileStream fs = File.OpenRead(path);
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
        }

        public static void Save<T>(string path, T value)
        {
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using FileStream fs = File.Create(path);
                new XmlSerializer(typeof(T)).Serialize(fs, value);
            }
        }

        /// <summary>
        /// Loads, changes and saves under one lock, so two writers cannot lose each other's change.
        /// </summary>
        public static void Update<T>(string path, Action<T> change) where T : new()
        {
            lock (s_lock)
            {
                T value = Load<T>(path) ?? new T();
                change(value);
                Save(path, value);
            }
        }
    }
}
