/*
 * Appends timestamped lines to Logs/<jobId>/<name>.log under the data path. Several tasks of one
 * job write through their own instances, so every append takes one shared lock.
 */
using System;
using System.IO;

namespace CommonAPI
{
    public class LogGenerator
    {
        /// <summary>
        /// Static, so separate instances for any name or job still append one at a time within the
        /// process.
        /// </summary>
        private static readonly object s_lock = new object();
        private readonly string m_path;

        public LogGenerator(string name, string jobId)
        {
            string folder = Path.Combine(PathHelper.GetDataPath(), "Logs", jobId ?? "");
            // Invalid file-name characters become underscores: "a/b" splits into "a" and "b" and
            // gives "a_b.log"; a null name gives ".log".
            m_path = Path.Combine(folder, string.Join("_", (name ?? "").Split(Path.GetInvalidFileNameChars())) + ".log");
        }

        /// <summary>
        /// The empty job id puts the role's log straight in the Logs folder, as Logs/Source.log.
        /// </summary>
        public LogGenerator(EnumDomainRole role) : this(role.ToString(), "")
        {
        }

        public void WriteLog(string message, string method)
        {
            Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{method}] {message}");
        }

        public void WriteLog(string message, int line, string method)
        {
            Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{method}:{line}] {message}");
        }

        /// <summary>
        /// Any I/O failure is swallowed, so logging never ends the caller; that line is lost.
        /// </summary>
        private void Append(string text)
        {
            try
            {
                lock (s_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                    File.AppendAllText(m_path, text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
