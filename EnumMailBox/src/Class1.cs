/*
 * Declares an empty public class with no members or behavior.
 */
namespace EnumMailBox
{
    public  class Class1
    {



    }
}
