namespace WpfSingleInstanceByEventWaitHandle
{
    public static class WpfSingleInstance { }
}
