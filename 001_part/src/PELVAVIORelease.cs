public static class PELVAVIORelease {
    public const string Version = "1.4.1";
}
