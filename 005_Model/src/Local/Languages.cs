/*
 * Lists two languages; English, with value zero, is the default.
 */
namespace Model.Local
{
    public enum Languages
    {        
        English,
        Danish,
    }
}
