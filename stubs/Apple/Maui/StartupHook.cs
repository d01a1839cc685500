// Stands in for the platform being there from the first instruction: on Mac Catalyst the Essentials
// implementations exist before Program.Main runs (AppStartup reads AppInfo before UIApplication.Main).
// The Studio's runtimeconfig names this assembly as a .NET startup hook, so it runs before Main.

/// <summary>The .NET startup hook of the Apple stand-in.</summary>
internal static class StartupHook
{
    public static void Initialize() => Melreto.Stubs.Apple.StandInEssentials.Install();
}
