/*
 * The one job the create-job wizard fills. The step view models take this instance when they are
 * built, so it starts as a new Job and the wizard changes it in place rather than replacing it.
 */
using CommonAPI;

namespace Solrevo.Office365Backup.Models
{
    public static class CJobConfig
    {
        public static Job jobDetails = new Job();
    }
}
