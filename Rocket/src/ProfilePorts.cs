/// <summary>
/// Splits ports into three 8000-wide blocks starting at 20000 and folds a sequence number into its
/// profile's block; profile 1 with sequence 8005 gives port 28005.
/// </summary>
internal static class ProfilePorts
{
    internal const int Profiles = 3;
    internal const int Count = 8000;

    internal static int Next(int profile) {
        return (profile + 1) % Profiles;
    }

    internal static int FromSaved(string text) {
        if (text == "3") return 2;
        if (text == "2") return 1;
        return 0;
    }

    internal static int Start(int profile) { return 20000 + profile * Count; }

    internal static int Port(int profile, int sequence) {
        return Start(profile) + (int)((uint)sequence % Count);
    }
}
