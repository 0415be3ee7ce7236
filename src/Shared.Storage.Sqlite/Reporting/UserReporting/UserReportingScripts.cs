/*
 * Holds the user reporting SQL script, read once from a string resource.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.UserReporting;

public static class UserReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.UserReporting.Scripts.V1_0_0_0.sql");
}
