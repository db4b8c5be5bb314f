/// <summary>
/// Start-up settings that the Windows Forms SDK of newer .NET generates; net48 has no generator.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
