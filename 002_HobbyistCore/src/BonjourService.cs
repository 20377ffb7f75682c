namespace Hobbyist_Core
{
    public class BonjourService
    {
    }
}
