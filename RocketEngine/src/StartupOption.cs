/// <summary>
/// Value name under the per-user Run key that starts the app at sign-in.
/// </summary>
static class StartupOption {internal const string RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run";internal const string Name="YouTube Rocket Desktop";}
