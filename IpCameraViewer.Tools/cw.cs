namespace ck
{
    /// <summary>
    /// Holder of the strings the code keeps hidden. They are not restored here: each returns an
    /// empty string.
    /// </summary>
    public static class cw
    {
        public static string Bv() => string.Empty;
        public static string BW() => string.Empty;
        public static string Bw() => string.Empty;
        public static string BX() => string.Empty;
        public static string Bx() => string.Empty;
        public static string BY() => string.Empty;
        public static string By() => string.Empty;
        public static string BZ() => string.Empty;
        public static string Bz() => string.Empty;
        public static string bA() => string.Empty;
        public static string ba() => string.Empty;
        public static string F() => string.Empty;
        public static string bB() => string.Empty;
        public static string bb() => string.Empty;
        public static string bC() => string.Empty;
        public static string bc() => string.Empty;
    }
}
