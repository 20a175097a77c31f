/*
 * Tests whether any bit of a flag value is set in the container, so a zero test value always gives
 * false.
 */
namespace Elnero.Playback.Client.Shared.Enumerations {
    public static class ExecutionProgressExtensions {
        public static bool HasProgressFlag(this ExecutionProgress container, ExecutionProgress test)
        {
            return ((container & test) != 0);
        }
    }
}
