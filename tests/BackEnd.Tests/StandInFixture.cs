using System;
using System.IO;
using System.Linq;
using CommonAPI;
using LocalOprations;
using Microsoft.AspNetCore.Builder;

namespace BackEnd.Tests
{
    /// <summary>
    /// One test's world: a temp data folder, a temp copy of the sample tenants served by the
    /// stand-in server on a free loopback port, a destination folder, and the settings pointing at
    /// them. pageSize is how many entries each of the server's listings gives per page.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("backend-test").FullName;
        public readonly string Tenants;
        public readonly string Destination;
        public readonly string Url;
        private readonly WebApplication m_server;

        public StandInFixture(int pageSize = 200)
        {
            Tenants = Path.Combine(Root, "tenants");
            Destination = Path.Combine(Root, "destination");
            CopyFolder(Path.Combine(RepoRoot, "stubs", "sample", "tenants"), Tenants);
            Directory.CreateDirectory(Destination);
            m_server = GraphServer.StandInServer.Create(Tenants, new[] { "--urls", "http://127.0.0.1:0", "--PageSize", pageSize.ToString() });
            m_server.StartAsync().Wait();
            Url = m_server.Urls.First();
            Environment.SetEnvironmentVariable("BACKUP_DATA_DIR", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("GRAPH_BASE_URL", Url);
            Environment.SetEnvironmentVariable("LOGIN_BASE_URL", Url);
        }

        public static string RepoRoot
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "BackEnd.sln")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static Credential Source => new Credential { TenantId = "source-tenant", ClientId = "source-app", ClientSecret = "source-secret", Domain = "source.example" };
        public static Credential Dest => new Credential { TenantId = "dest-tenant", ClientId = "dest-app", ClientSecret = "dest-secret", Domain = "dest.example" };

        /// <summary>
        /// A path under the source tenant's folder of the served data.
        /// </summary>
        public string SourcePath(string relative) => Path.Combine(Tenants, "source-tenant", relative);

        /// <summary>
        /// Writes a file of the given size into the served data.
        /// </summary>
        public void AddFile(string relative, int size)
        {
            string path = SourcePath(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)('a' + i % 26)).ToArray());
        }

        /// <summary>
        /// Saves the job as the front end does and starts the back end with its id.
        /// </summary>
        public int RunBackend(Job job)
        {
            new XmlJobStorageService().SaveJob(job);
            return Backend.Program.Main(new[] { job.Id }).Result;
        }

        public StatusEnum? MappedStatus(string jobId, string userId, TypeEnum type)
        {
            var path = Path.Combine(Root, "data", "UserMapping", jobId + ".xml");
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(UserMappingRecord));
            using var fs = File.OpenRead(path);
            var record = (UserMappingRecord)serializer.Deserialize(fs);
            return record.Statuses.FirstOrDefault(s => s.UserId == userId && s.Type == type)?.Status;
        }

        /// <summary>
        /// The base64url id the stand-in gives a path under the tenant.
        /// </summary>
        public static string Id(string path) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(path)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Both folders hold the same relative files with equal bytes.
        /// </summary>
        public static void AssertSameTree(string expected, string actual)
        {
            string[] Files(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).OrderBy(f => f).ToArray();
            Xunit.Assert.Equal(Files(expected), Files(actual));
            foreach (string file in Files(expected))
                Xunit.Assert.Equal(File.ReadAllBytes(Path.Combine(expected, file)), File.ReadAllBytes(Path.Combine(actual, file)));
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        public void Dispose()
        {
            m_server.StopAsync().Wait();
            ((IDisposable)m_server).Dispose();
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(Root, true);
        }
    }
}
