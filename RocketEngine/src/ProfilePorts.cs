/// <summary>
/// Profile p owns ports 20000+8000p up to but not including the next range; profile 2 covers 36000
/// to 43999. The uint cast keeps negative sequences inside the range.
/// </summary>
static class ProfilePorts{internal const int Profiles=3;internal const int Count=8000;internal static int Next(int profile){return(profile+1)%Profiles;}internal static int FromSaved(string text){return text=="3"?2:(text=="2"?1:0);}internal static int Start(int profile){return 20000+profile*Count;}internal static int Port(int profile,int sequence){return Start(profile)+(int)(((uint)sequence)%Count);}}
