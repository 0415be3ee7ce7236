/*
 * Holds the team reporting SQL script, read once from a string resource.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.TeamReporting;

public static class TeamReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.TeamReporting.Scripts.V1_0_0_0.sql");
}
