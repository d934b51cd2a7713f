namespace MiniReader.Application
{
    /// <summary>
    /// Names the colours that the screens switch between.
    /// </summary>
    public static class AppStyleManager
    {
        /// <summary>
        /// Int constants rather than an enum, so they can be passed as int and used as case labels.
        /// </summary>
        public static class MyColor
        {
            public const int WindowsBackground = 0;
            public const int Orange = 1;
        }
    }
}
