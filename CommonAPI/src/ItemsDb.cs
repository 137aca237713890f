/*
 * Records which source items were already copied, one plain file of ids per key under ItemsDb/ in
 * the data path. The key is the destination domain, both user ids, the item type and the source
 * folder, so a rerun of the same folder skips what an earlier run copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CommonAPI
{
    public class ItemsDb
    {
        private static readonly object s_lock = new object();
        private readonly string m_path;
        private readonly LogGenerator m_logger;
        private readonly HashSet<string> m_ids;

        public ItemsDb(string domain, string srcUserId, string desUserId, TypeEnum type, string srcFolderId, LogGenerator logger)
        {
            m_logger = logger;
            // Folder ids can be long and hold any character, so the file is named by the key's hash.
            string key = string.Join("|", domain, srcUserId, desUserId, type, srcFolderId);
            string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            m_path = Path.Combine(PathHelper.GetDataPath(), "ItemsDb", name + ".txt");
            // Read once: every check and insert of this instance then works on the same set.
            lock (s_lock)
            {
                m_ids = File.Exists(m_path) ? new HashSet<string>(File.ReadAllLines(m_path)) : new HashSet<string>();
            }
        }

        public bool ItemExists(string id)
        {
            lock (s_lock)
            {
                return m_ids.Contains(id);
            }
        }

        public void InsertItems(string id)
        {
            try
            {
                lock (s_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                    File.AppendAllText(m_path, id + Environment.NewLine);
                    m_ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                m_logger?.WriteLog("Unable to record item " + id + ": " + ex.Message, "InsertItems");
            }
        }

        public int GetItemCount()
        {
            lock (s_lock)
            {
                return m_ids.Count;
            }
        }
    }
}
