namespace Hobbyist_Core
{
    public class Share
    {
    }
}
