namespace Hobbyist_Core
{
    public class CryptoRandom
    {
        public CryptoRandom(bool b) { }
    }
}
