namespace FlasherTwo
{
    /// <summary>
    /// Newer .NET generates this class for Windows Forms; net48 has no generator, so it does here
    /// what net48 can of it: visual styles and the default text rendering.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
