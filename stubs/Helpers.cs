// Stand-in for the host's shared library: the helpers that the parts call.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class TaskHelper
    {
        /// <summary>
        /// Awaiting this always yields, so the rest of the caller runs after its task was returned.
        /// </summary>
        public static YieldAwaitable ForceYielding() => Task.Yield();
    }
}
