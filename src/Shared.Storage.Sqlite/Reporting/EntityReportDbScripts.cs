/*
 * Holds the entity report SQL scripts, including a drop script, each read once from a string
 * resource when the class is first used.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting;

public static class EntityReportDbScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0.sql");

    public static readonly string V1_0_0_0_Drop = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0_Drop.sql");

    public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V2_0_0_0.sql");
}
