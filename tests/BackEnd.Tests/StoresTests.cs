/*
 * Checks that ItemsDb entries written through one instance are visible to a new instance with the
 * same key, and hidden from one differing only in folder. Each test gets a fresh temporary
 * directory, exposed through an environment variable.
 */
using System;
using System.IO;
using CommonAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    public class StoresTests : IDisposable
    {
        private readonly string m_dataDir = Directory.CreateTempSubdirectory("backend-data").FullName;

        public StoresTests()
        {
            // The variable is process-wide, which is why test parallelization is disabled for the
            // assembly.
            Environment.SetEnvironmentVariable("BACKUP_DATA_DIR", m_dataDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_dataDir, true);
        }

        [Fact]
        public void ItemsDbKeepsItsRecordsPerKey()
        {
            new ItemsDb("dest.example", "adele", "bob", TypeEnum.Tasks, "folder-1", null).InsertItems("item-1");

            var sameKey = new ItemsDb("dest.example", "adele", "bob", TypeEnum.Tasks, "folder-1", null);
            var otherFolder = new ItemsDb("dest.example", "adele", "bob", TypeEnum.Tasks, "folder-2", null);

            Assert.True(sameKey.ItemExists("item-1"));
            Assert.Equal(1, sameKey.GetItemCount());
            Assert.False(otherFolder.ItemExists("item-1"));
            Assert.Equal(0, otherFolder.GetItemCount());
        }
    }
}
