/*
 * The enumerations shared by the back end, the stores and the front end.
 */
namespace CommonAPI
{
    /// <summary>
    /// Only Demo changes the contact copy: it is capped at 25 per source folder, less what ItemsDb
    /// already holds.
    /// </summary>
    public enum ToolVersion
    {
        Demo,
        DemoExpired,
        FREE,
        Commercial
    }

    /// <summary>
    /// A contact copy stops only on Stopped or Cancelled; Paused and the rest let it go on.
    /// </summary>
    public enum StatusEnum
    {
        NotStarted,
        InProgress,
        Backingup,
        Paused,
        Stopping,
        Stopped,
        Cancelled,
        Deactivated,
        Completed,
        UserCompleted,
        Done,
        Failed,
        failed,
        UserNotSubscribed
    }

    /// <summary>
    /// The name text enters the ItemsDb key, so renaming a member orphans earlier records.
    /// </summary>
    public enum TypeEnum
    {
        all,
        specified,
        User,
        Mailbox,
        Exchange,
        Contacts,
        Calender,
        CalenderItem,
        Task,
        Tasks,
        OneDrive,
        SharedDrive,
        SharePoint
    }

    public enum ItemStatus
    {
        Added,
        NotAdded,
        LimitReached,
        LimitExceeded
    }

    public enum EnumDomainRole
    {
        General,
        Source,
        Destination
    }
}
