/*
 * Holds the SQL script texts for the activity report tables, each read through
 * ResourceHelper.GetStringResource under a resource path that repeats the field name. Because the
 * fields are static readonly, every script is read once, when the class is first used, and then
 * shared as a plain string. Changing a field and its resource path must happen together, or the
 * wrong text is loaded.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport;

public static class ActivityReportDbScripts
{
    /// <summary>
    /// Resource paths are dot-separated and relative; a wrong path is only exercised when the class
    /// initializes, not at build time.
    /// </summary>
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0.sql");

    /// <summary>
    /// The drop scripts are loaded the same way as the others; what they remove is defined in their
    /// resource files.
    /// </summary>
    public static readonly string V1_0_0_0_GroupReportDrop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0_GroupReportDrop.sql");

    public static readonly string V1_0_1_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0.sql");

    public static readonly string V1_0_1_0_Drop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0_Drop.sql");

    public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_0_0_0.sql");


    public static readonly string V2_1_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_1_0_0.sql");

    public static readonly string V2_2_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_2_0_0.sql");

    public static readonly string V2_3_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_3_0_0.sql");

    public static readonly string V2_4_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_4_0_0.sql");

    public static readonly string V2_5_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_5_0_0.sql");
    public static readonly string V2_6_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_6_0_0.sql");
    public static readonly string V2_7_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_7_0_0.sql");
}
