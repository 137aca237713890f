/*
 * Small values kept as plain text files under the data path: the one user the trial is bound to,
 * and the jobs overview figure the front end saves.
 */
using System.IO;

namespace CommonAPI
{
    public static class DemoUserTrack
    {
        private static readonly object s_lock = new object();

        private static string FilePath => Path.Combine(PathHelper.GetDataPath(), "DemoUser.txt");

        /// <summary>
        /// The saved trial user, or "Empty" when none is saved yet.
        /// </summary>
        public static string DemoUserIdMailRetrive()
        {
            lock (s_lock)
            {
                string id = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "";
                return string.IsNullOrEmpty(id) ? "Empty" : id;
            }
        }

        public static void DemoUserIDMailSave(string id)
        {
            lock (s_lock)
            {
                File.WriteAllText(FilePath, id);
            }
        }
    }

    public class JobsOverviewOperations
    {
        public void SaveIntValue(int value)
        {
            File.WriteAllText(Path.Combine(PathHelper.GetDataPath(), "JobsOverview.txt"), value.ToString());
        }
    }
}
