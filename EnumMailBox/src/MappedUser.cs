/*
 * Pairs a source mailbox user ID with its destination user ID.
 */
namespace EnumMailBox
{
    public class MappedUser
    {
        public string srcUserId { get; set; }
        public string desUserId { get; set; }
    }
}
