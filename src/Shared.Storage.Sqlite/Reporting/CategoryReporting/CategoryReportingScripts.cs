/*
 * Holds the category reporting SQL script text, read once from a string resource.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.CategoryReporting
{
    public static class CategoryReportingScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.CategoryReporting.Scripts.V1_0_0_0.sql");
    }
}
