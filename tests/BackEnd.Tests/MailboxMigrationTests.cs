using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommonAPI;
using LocalOprations;
using MimeKit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class MailboxMigrationTests
    {
        /// <summary>
        /// Every source user maps onto the same destination user bob, so several users would land
        /// in one mailbox. Only mail is flagged on both sides, and each test switches on the item
        /// kinds it checks.
        /// </summary>
        private static Job MailboxJob(params string[] sourceUsers) => new Job
        {
            Id = "mailbox-job",
            SessionId = "session-1",
            DesDomainName = "dest.example",
            SourceCredential = StandInFixture.Source,
            DestinationCredential = StandInFixture.Dest,
            isMailBoxSelected = true,
            UserMappingList = sourceUsers.Select(u => new UserMapping
            {
                SourceUser = new MappingUser { UserId = u, isMail = true },
                DestinationUser = new MappingUser { UserId = "bob", isMail = true }
            }).ToList()
        };

        private static string Bob(StandInFixture env, string relative) => Path.Combine(env.Tenants, "dest-tenant", "users", "bob", relative);

        /// <summary>
        /// Messages are matched by subject and trimmed text body rather than by file name. Sorting
        /// makes the file order irrelevant.
        /// </summary>
        private static string[] Messages(string folder) => Directory.GetFiles(folder, "*.eml")
            .Select(f => MimeMessage.Load(f)).Select(m => m.Subject + "|" + m.TextBody?.Trim()).OrderBy(s => s).ToArray();

        /// <summary>
        /// The value of one field of every JSON item in the folder, sorted.
        /// </summary>
        private static string[] Items(string folder, string field) => Directory.GetFiles(folder, "*.json")
            .Select(f => (string)JObject.Parse(File.ReadAllText(f))[field]).OrderBy(s => s).ToArray();

        private static void AddMessages(StandInFixture env, string user, string folder, int count)
        {
            for (int i = 1; i <= count; i++)
            {
                // With count 26 the names run from m01 to m26. The Message-ID joins the user and
                // the index, so no two added messages share one.
                string path = env.SourcePath($"users/{user}/mail/{folder}/m{i:00}.eml");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, $"From: a@source.example\r\nTo: b@source.example\r\nSubject: Message {i}\r\nDate: Mon, 7 Dec 2026 09:00:00 +0000\r\nMessage-ID: <{user}{i}@source.example>\r\n\r\nBody {i}\r\n");
            }
        }

        [Fact]
        public void MigratesTheMailFolderTreeAndItsMessages()
        {
            // pageSize 1 gives every listing of the server one entry per page, so all folders and
            // messages arrive only if each page is followed.
            using var env = new StandInFixture(pageSize: 1);
            Job job = MailboxJob("adele");
            job.isEmailSelected = true;

            Assert.Equal(0, env.RunBackend(job));

            foreach (string folder in new[] { "Inbox", "Inbox/Receipts", "Archive" })
                Assert.Equal(Messages(env.SourcePath("users/adele/mail/" + folder)), Messages(Bob(env, "mail/" + folder)));
            Assert.Equal(StatusEnum.Completed, env.MappedStatus(job.Id, "adele", TypeEnum.User));
        }

        [Fact]
        public void MigratesTheCalendarsEventsAndAddsOneHistoryEntryForIt()
        {
            using var env = new StandInFixture(pageSize: 1);
            Job job = MailboxJob("adele");
            job.isCalendarSelected = true;

            env.RunBackend(job);

            Assert.Equal(Items(env.SourcePath("users/adele/calendars/Calendar"), "subject"), Items(Bob(env, "calendars/Calendar"), "subject"));
            string history = File.ReadAllText(Path.Combine(env.Root, "data", "History", job.Id + ".xml"));
            // Exactly one CalenderItem entry is expected in the job's history file, however many
            // events the calendar holds.
            Assert.Single(Regex.Matches(history, "<Type>CalenderItem</Type>"));
        }

        [Fact]
        public void MigratesTheContactsWithTheirChildFolder()
        {
            using var env = new StandInFixture(pageSize: 1);
            Job job = MailboxJob("adele");
            job.isContactsSelected = true;

            env.RunBackend(job);

            foreach (string folder in new[] { "Contacts", "Contacts/Family" })
                Assert.Equal(Items(env.SourcePath("users/adele/contacts/" + folder), "displayName"), Items(Bob(env, "contacts/" + folder), "displayName"));
        }

        [Fact]
        public void MigratesTheTasks()
        {
            using var env = new StandInFixture(pageSize: 1);
            Job job = MailboxJob("adele");
            job.isTasksSelected = true;

            env.RunBackend(job);

            Assert.Equal(Items(env.SourcePath("users/adele/tasks/Tasks"), "subject"), Items(Bob(env, "tasks/Tasks"), "subject"));
        }

        [Fact]
        public void ASecondRunCopiesNothingAgain()
        {
            using var env = new StandInFixture();
            Job job = MailboxJob("adele");
            job.isEmailSelected = job.isCalendarSelected = job.isContactsSelected = job.isTasksSelected = true;
            string[] Copied() => Directory.GetFiles(Bob(env, ""), "*", SearchOption.AllDirectories);

            env.RunBackend(job);
            int first = Copied().Length;
            env.RunBackend(job);

            // Bob's folder already holds user.json, as the last test shows. More than one file
            // therefore means the first run copied items, so the equal count after the second run
            // proves something.
            Assert.True(first > 1);
            Assert.Equal(first, Copied().Length);
        }

        [Fact]
        public void TheTrialMigratesOneUserAndTwentyFiveItemsAFolder()
        {
            using var env = new StandInFixture();
            AddMessages(env, "adele", "Bulk", 26);
            AddMessages(env, "carol", "Carol", 1);
            Job job = MailboxJob("adele", "carol");
            job.isEmailSelected = true;

            env.RunBackend(job);

            Assert.Equal(25, Directory.GetFiles(Bob(env, "mail/Bulk"), "*.eml").Length);
            Assert.False(Directory.Exists(Bob(env, "mail/Carol")));
            Assert.Null(env.MappedStatus(job.Id, "carol", TypeEnum.User));
        }

        [Fact]
        public void AWrongDestinationSecretFailsTheUserAndAStoppedJobMigratesNothing()
        {
            using var env = new StandInFixture();
            Job job = MailboxJob("adele");
            job.isEmailSelected = true;
            // StandInFixture.Dest builds a new Credential on each read, so changing this secret
            // touches no other job or test.
            job.DestinationCredential.ClientSecret = "wrong";
            env.RunBackend(job);
            Assert.Equal(StatusEnum.Failed, env.MappedStatus(job.Id, "adele", TypeEnum.User));

            job.DestinationCredential = StandInFixture.Dest;
            // The job is marked Stopped before the second run. Bob's folder then holding only
            // user.json shows that neither run copied any mail.
            new XmlExecutionStatusService().SetStatus(job.Id, StatusEnum.Stopped);
            env.RunBackend(job);
            Assert.Equal(new[] { Bob(env, "user.json") }, Directory.GetFiles(Bob(env, ""), "*", SearchOption.AllDirectories));
        }
    }
}
