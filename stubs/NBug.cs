namespace NBug
{
    public static class Settings { }
}

namespace NBug.Enums
{
    public enum StoragePath { UserDocuments }
}
