namespace AppLimit.NetSparkle
{
    public class Sparkle { public Sparkle(string appcastUrl) { } }
}
