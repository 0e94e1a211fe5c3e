/// <summary>
/// Holds title, service configuration and sandbox identifiers as mutable static strings readable
/// anywhere.
/// </summary>
public static class GdkPlatformSettings
{
    public static string gameConfigTitleId     = "YOUR_TITLE_ID";
    public static string gameConfigScid        = "YOUR_SERVICE_CONFIG_ID";
    public static string gameConfigSandbox     = "";
}
