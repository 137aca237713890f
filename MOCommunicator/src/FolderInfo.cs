/*
 * One calendar, task folder or contact folder as listed by CalendarOperations, TaskOperations and
 * ContactOperations; the migrators match source and destination folders by DisplayName.
 */
namespace MOCommunicator
{
    public class FolderInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }
}
