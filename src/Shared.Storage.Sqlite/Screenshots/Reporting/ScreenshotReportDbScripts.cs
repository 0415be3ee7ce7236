using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Screenshots.Reporting;

/// <summary>
/// Screenshot report schema, loaded from an embedded resource.
/// </summary>
public static class ScreenshotReportDbScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Screenshots.Reporting.Scripts.V1_0_0_0.sql");
}
