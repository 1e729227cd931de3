/// <summary>
/// Holds the Windows Run registry key path and the entry name used there.
/// </summary>
internal static class StartupOption
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string Name = "YouTube Rocket Desktop";
}
