/*
 * STAND-IN for the licence server client. The licence server cannot be reached from here, so this
 * client grants nothing: every answer is a refusal. The tool runs as Demo with the trial limits,
 * modules are not subscribed, no item is added, no storage is available, and a mailbox user is
 * over the limit. No setting, date or call makes it answer otherwise.
 */
using System.Threading.Tasks;
using CommonAPI;

namespace LicenseApi
{
    public enum ModuleStatus
    {
        NotSubscribed,
        Demo,
        Subscribed,
        Expired
    }

    public class LicenseController
    {
        private const string NoLicence = "No licence is granted";

        public LicenseController(int toolId, string toolName)
        {
        }

        public ToolVersion GetLicenceStatus(int timeoutSeconds)
        {
            return ToolVersion.Demo;
        }

        public ModuleStatus GetModuleStatus(int moduleId, string moduleName)
        {
            return ModuleStatus.NotSubscribed;
        }

        public ItemStatus GetItemStatusOnAddItem(int moduleId, string moduleName, string itemId, out string remark)
        {
            remark = NoLicence;
            return ItemStatus.NotAdded;
        }

        public bool isStorageAvailable(int moduleId, string moduleName, string itemId, long size, out string remark)
        {
            remark = NoLicence;
            return false;
        }

        public bool UpdateStorage(int moduleId, string moduleName, string itemId, long size, out string remark)
        {
            remark = NoLicence;
            return false;
        }
    }

    /// <summary>
    /// The trial's item and size limits; the callers only construct it.
    /// </summary>
    public class DemoLimitManager
    {
        public DemoLimitManager(int maxItems, long maxSize)
        {
        }
    }
}

namespace CommonAPI
{
    public class LicenseApiClient
    {
        public Task<ItemStatus> AddUserMailStatus(string machineGuid, string toolId, string moduleId, string userId)
        {
            return Task.FromResult(ItemStatus.LimitExceeded);
        }
    }
}
