using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonAPI;
using EnumOneDrive;
using LocalOprations;
using Xunit;

namespace BackEnd.Tests
{
    public class OneDriveBackupTests
    {
        private static Job OneDriveJob(StandInFixture env, params string[] users) => new Job
        {
            Id = "onedrive-job",
            SessionId = "session-1",
            DestinationPath = env.Destination,
            SourceCredential = StandInFixture.Source,
            isOneDriveSelected = true,
            OneDriveUsersList = users.Select(u => new Items { Id = u, Name = u, isSelected = true }).ToList()
        };

        /// <summary>
        /// Assert.Single fails unless the run made exactly one backup folder.
        /// </summary>
        private static string BackupFolder(StandInFixture env) => Assert.Single(Directory.GetDirectories(env.Destination, "OneDrive_Backup*"));

        [Fact]
        public void BacksUpTheUsersDriveWithEqualBytes()
        {
            using var env = new StandInFixture(pageSize: 1);

            Assert.Equal(0, env.RunBackend(OneDriveJob(env, "adele")));

            StandInFixture.AssertSameTree(env.SourcePath("users/adele/drive"), BackupFolder(env));
            Assert.Equal(StatusEnum.UserCompleted, env.MappedStatus("onedrive-job", "adele", TypeEnum.OneDrive));
        }

        [Fact]
        public void TheTrialKeepsOneUserTwentyFilesAFolderAndNoFileOver20MB()
        {
            using var env = new StandInFixture();
            for (int i = 1; i <= 21; i++)
                env.AddFile($"users/adele/drive/Many/file{i:00}.txt", 10);
            // One byte over 20 MiB, just past the trial's file size limit.
            env.AddFile("users/adele/drive/Big/big.bin", 20 * 1024 * 1024 + 1);
            env.AddFile("users/carol/drive/carol.txt", 10);

            env.RunBackend(OneDriveJob(env, "adele", "carol"));

            string backup = BackupFolder(env);
            Assert.Equal(20, Directory.GetFiles(Path.Combine(backup, "Many")).Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(backup, "Big")));
            // The second user, carol, is refused as not subscribed, and none of her files appear
            // anywhere under the destination.
            Assert.Equal(StatusEnum.UserNotSubscribed, env.MappedStatus("onedrive-job", "carol", TypeEnum.OneDrive));
            Assert.Empty(Directory.GetFiles(env.Destination, "carol.txt", SearchOption.AllDirectories));
        }

        [Fact]
        public void AStoppedJobOrAWrongSecretBacksUpNothing()
        {
            using var env = new StandInFixture();
            Job job = OneDriveJob(env, "adele");
            new XmlExecutionStatusService().SetStatus(job.Id, StatusEnum.Stopped);
            env.RunBackend(job);
            // GetFileSystemEntries also counts folders, so a stopped job must not even create the
            // backup folder. The wrong-secret run below is checked with GetFiles, which allows
            // empty folders.
            Assert.Empty(Directory.GetFileSystemEntries(env.Destination));

            new XmlExecutionStatusService().SetStatus(job.Id, StatusEnum.InProgress);
            job.SourceCredential.ClientSecret = "wrong";
            env.RunBackend(job);
            Assert.Empty(Directory.GetFiles(env.Destination, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task AStopDuringAFileEndsItBetweenChunks()
        {
            using var env = new StandInFixture();
            for (int i = 1; i <= 3; i++)
                env.AddFile($"users/adele/drive/Big/big{i}.bin", 10 * 1024 * 1024 + 1);
            Job job = OneDriveJob(env, "adele");
            // The stop is asked for as soon as the first file is being written.
            var stop = Task.Run(() =>
            {
                // Polls the destination every millisecond until big1.bin exists anywhere under it.
                while (Directory.GetFiles(env.Destination, "big1.bin", SearchOption.AllDirectories).Length == 0)
                    Thread.Sleep(1);
                new XmlExecutionStatusService().SetStatus(job.Id, StatusEnum.Stopped);
            });

            env.RunBackend(job);

            // WaitAsync throws a TimeoutException if the stop is not set within ten seconds, for
            // instance when big1.bin is never created.
            await stop.WaitAsync(TimeSpan.FromSeconds(10));
            // FileInfo.Length throws when the file is missing, so this assertion needs big3.bin to
            // exist yet hold no bytes after the stop.
            Assert.Equal(0, new FileInfo(Path.Combine(BackupFolder(env), "Big", "big3.bin")).Length);
        }

        [Fact]
        public void ToExtendedLengthPathRefusesANameOutsideItsFolder()
        {
            string parent = Path.Combine(Path.GetTempPath(), "parent");

            Assert.Equal(Path.Combine(parent, "child"), OneDriveEnurum.ToExtendedLengthPath(parent, "child"));
            // ../parentx leads to a sibling whose name starts with parent, so a bare string prefix
            // test would let it through; the call is expected to throw instead.
            Assert.Throws<InvalidOperationException>(() => OneDriveEnurum.ToExtendedLengthPath(parent, "../parentx"));
        }
    }
}
