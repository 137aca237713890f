using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonAPI;
using MOCommunicator;
using Xunit;

namespace BackEnd.Tests
{
    public class SitesOperationsTests
    {
        private static readonly SitesOperations s_sites = new SitesOperations();
        /// <summary>
        /// These ids are computed from paths alone, so they need no running server.
        /// </summary>
        private static readonly string s_driveId = StandInFixture.Id("sites/hr/drives/Documents");
        private static readonly string s_readmeId = StandInFixture.Id("sites/hr/drives/Documents/readme.txt");

        private static string Token()
        {
            string error = "";
            // GetToken reports failure through error rather than by throwing, as the wrong-secret
            // test shows with its null token.
            return new TokkenHandler("source-tenant", "source-app", "source-secret", null).GetToken(ref error);
        }

        private static string[] Names(string folder) => Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void GetSitesGivesEachSiteOfEverySearchPageItsVisibility()
        {
            // pageSize 1 splits the site search into one site per page, so both sites come back
            // only if every page is read.
            using var env = new StandInFixture(pageSize: 1);
            string error = "";

            var sites = s_sites.GetSites(Token(), ref error);

            Assert.Equal("Private", sites.Single(s => s.Id == "hr").Visibility);
            Assert.Equal("No Group Site", sites.Single(s => s.Id == "archive").Visibility);
        }

        [Fact]
        public async Task ListsDrivesFoldersAndPages()
        {
            using var env = new StandInFixture(pageSize: 1);
            string token = Token();
            string library = env.SourcePath("sites/hr/drives/Documents");

            var drives = await s_sites.GetDrivesAsync(token, "hr");
            var rootItems = await s_sites.GetDriveRootFolderAsync(token, "hr", s_driveId);
            var items = await s_sites.GetSharePointItemsAsync(token, "hr", s_driveId, "root");
            // The single folder at the drive root is Policies, and its listing is checked against
            // the served Policies folder.
            var policies = await s_sites.GetSharePointItemsAsync(token, "hr", s_driveId, items.Single(i => i.IsFolder).Id);
            var pages = await s_sites.GetPageDetail(token, "hr");

            // GetDrivesAsync gives pairs of drive id and name, and hr has only the Documents
            // library here.
            Assert.Equal((s_driveId, "Documents"), Assert.Single(drives));
            Assert.Equal(Names(library), rootItems.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(Names(library), items.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(Names(Path.Combine(library, "Policies")), policies.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(Names(env.SourcePath("sites/hr/pages")), pages.Select(p => p.name).OrderBy(n => n));
        }

        [Fact]
        public async Task DownloadsAFileInEachForm()
        {
            using var env = new StandInFixture();
            string token = Token();
            byte[] expected = File.ReadAllBytes(env.SourcePath("sites/hr/drives/Documents/readme.txt"));
            string versionFile = Directory.GetFiles(env.SourcePath("versions/sites/hr/drives/Documents/readme.txt")).First();
            string target = Path.Combine(env.Root, "downloads");
            Directory.CreateDirectory(target);

            // The same readme is fetched four ways: through its download URL into a file named by
            // FileName, by chunks plainly, by chunks with progress, and by chunks of one of its
            // versions named by the version file's name.
            var details = await s_sites.GetFileDetailsAsync(token, s_driveId, s_readmeId);
            await s_sites.DownloadFileAsync(details.DownloadUrl, details.FileName, target);
            await s_sites.DownloadLargeFileInChunks(token, s_driveId, s_readmeId, Path.Combine(target, "plain"), details.Size);
            var progress = new FileProgressStatus { JobId = "library", UserId = "hr" };
            await s_sites.DownloadLargeFileInChunks(token, s_driveId, s_readmeId, Path.Combine(target, "progress"), details.Size, progress);
            await s_sites.DownloadLargeFileInChunks(token, s_driveId, s_readmeId, Path.GetFileName(versionFile), Path.Combine(target, "version"), new FileInfo(versionFile).Length);

            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(target, "readme.txt")));
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(target, "plain")));
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(target, "progress")));
            Assert.Equal(File.ReadAllBytes(versionFile), File.ReadAllBytes(Path.Combine(target, "version")));
            // The progress overload records the file's size in data/Progress/JobId/UserId.xml,
            // here under library and hr.
            Assert.Contains($"<FileSize>{expected.Length}</FileSize>", File.ReadAllText(Path.Combine(env.Root, "data", "Progress", "library", "hr.xml")));
        }

        [Fact]
        public async Task ADownloadWithProgressThrowsWhenTheFileIsGoneAfterListing()
        {
            using var env = new StandInFixture();
            string token = Token();
            var details = await s_sites.GetFileDetailsAsync(token, s_driveId, s_readmeId);
            File.Delete(env.SourcePath("sites/hr/drives/Documents/readme.txt"));
            var progress = new FileProgressStatus { JobId = "library", UserId = "hr" };

            // ThrowsAsync requires exactly Exception, not a subtype, and the message must start
            // with Download failed.
            var ex = await Assert.ThrowsAsync<Exception>(() => s_sites.DownloadLargeFileInChunks(token, s_driveId, s_readmeId, Path.Combine(env.Root, "readme.txt"), details.Size, progress));

            Assert.StartsWith("Download failed", ex.Message);
        }

        [Fact]
        public async Task GetFilesFromSiteAsyncWritesTheDocumentsDriveUnderItsDatedFolder()
        {
            using var env = new StandInFixture(pageSize: 1);
            // On Windows the C:\ path below is absolute. Elsewhere GetFullPath reads it as one
            // relative name under this directory, the test's root, which Dispose leaves before
            // deleting it.
            Environment.CurrentDirectory = env.Root;

            var log = await s_sites.GetFilesFromSiteAsync(Token(), "hr", "hr");

            Assert.Contains("Drive: Documents", log);
            string folder = Path.GetFullPath(@"C:\new\hr_backup_" + DateTime.Now.ToString("yyyyMMdd"));
            StandInFixture.AssertSameTree(env.SourcePath("sites/hr/drives/Documents"), folder);
        }

        [Fact]
        public void ATokenAskedWithAWrongSecretComesBackAsAnError()
        {
            using var env = new StandInFixture();
            string error = "";

            string token = new TokkenHandler("source-tenant", "source-app", "wrong", null).GetToken(ref error);

            Assert.Null(token);
            // invalid_client is the OAuth error code for a client whose credentials are refused.
            Assert.Contains("invalid_client", error);
        }
    }
}
