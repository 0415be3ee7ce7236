/*
 * Holds the environment reporting SQL script text, read once from a string resource.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.EnvironmentReporting;

public static class EnvironmentReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.EnvironmentReporting.Scripts.V1_0_0_0.sql");
}
