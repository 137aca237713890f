/*
 * Runs site backup jobs through the back end and checks the library folders written under the
 * destination: one sites_backup_ folder, then a folder named hr for the site, then one folder per
 * library. One test narrows the job to a named drive and folder. Others check the trial limits, a
 * wrong secret and a missing credential.
 */
using System.IO;
using System.Linq;
using CommonAPI;
using Xunit;

namespace BackEnd.Tests
{
    public class SharePointBackupTests
    {
        /// <summary>
        /// SitesList = { site } is a collection initializer, so it adds to the list Job already
        /// holds rather than replacing it.
        /// </summary>
        private static Job SitesJob(StandInFixture env, Items site) => new Job
        {
            Id = "sites-job",
            SessionId = "session-1",
            DestinationPath = env.Destination,
            SourceCredential = StandInFixture.Source,
            isSitesSelected = true,
            SitesList = { site }
        };

        private static string LibraryFolder(StandInFixture env, string library = "Documents") =>
            Path.Combine(Assert.Single(Directory.GetDirectories(env.Destination, "sites_backup_*")), "hr", library);

        [Fact]
        public void BacksUpEachOfTheSitesLibraries()
        {
            using var env = new StandInFixture(pageSize: 1);
            // A file in a second library, Forms, gives the site two libraries to back up.
            env.AddFile("sites/hr/drives/Forms/Travel/claim.txt", 30);

            Assert.Equal(0, env.RunBackend(SitesJob(env, new Items { Id = "hr", Name = "hr", isSelected = true })));

            StandInFixture.AssertSameTree(env.SourcePath("sites/hr/drives/Documents"), LibraryFolder(env));
            StandInFixture.AssertSameTree(env.SourcePath("sites/hr/drives/Forms"), LibraryFolder(env, "Forms"));
            Assert.Equal(StatusEnum.Done, env.MappedStatus("sites-job", "hr", TypeEnum.specified));
        }

        [Fact]
        public void ANamedDriveAndFolderIsAllThatIsBackedUp()
        {
            using var env = new StandInFixture();
            env.AddFile("sites/hr/drives/Forms/Travel/claim.txt", 30);
            var site = new Items
            {
                Id = "hr",
                isSelected = true,
                driveId = StandInFixture.Id("sites/hr/drives/Documents"),
                folderId = StandInFixture.Id("sites/hr/drives/Documents/Policies")
            };

            env.RunBackend(SitesJob(env, site));

            StandInFixture.AssertSameTree(env.SourcePath("sites/hr/drives/Documents/Policies"), LibraryFolder(env));
            Assert.False(Directory.Exists(LibraryFolder(env, "Forms")));
        }

        [Fact]
        public void TheTrialTakesTwentyFilesAFolderAndNoFileOver20MB()
        {
            using var env = new StandInFixture();
            for (int i = 1; i <= 21; i++)
                env.AddFile($"sites/hr/drives/Documents/Many/file{i:00}.txt", 10);
            env.AddFile("sites/hr/drives/Documents/Big/big.bin", 20 * 1024 * 1024 + 1);

            env.RunBackend(SitesJob(env, new Items { Id = "hr", isSelected = true }));

            // Of the 21 files, 20 are kept. The file over 20 MiB is left out, but its Big folder
            // must still exist, since GetFiles throws on a missing folder.
            Assert.Equal(20, Directory.GetFiles(Path.Combine(LibraryFolder(env), "Many")).Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(LibraryFolder(env), "Big")));
        }

        [Fact]
        public void AWrongSecretDownloadsNothingAndFailsTheSite()
        {
            using var env = new StandInFixture();
            Job job = SitesJob(env, new Items { Id = "hr", isSelected = true });
            job.SourceCredential.ClientSecret = "wrong";

            env.RunBackend(job);

            Assert.Empty(Directory.GetFiles(env.Destination, "*", SearchOption.AllDirectories));
            Assert.Equal(StatusEnum.failed, env.MappedStatus("sites-job", "hr", TypeEnum.specified));
        }

        [Fact]
        public void AJobWithoutASourceCredentialFails()
        {
            using var env = new StandInFixture();
            Job job = SitesJob(env, new Items { Id = "hr", isSelected = true });
            job.SourceCredential = null;

            // RunBackend waits on Main through .Result, which wraps failures in an
            // AggregateException, so any exception type is accepted.
            Assert.ThrowsAny<System.Exception>(() => env.RunBackend(job));
        }
    }
}
