/*
 * Checks a task's parameter dictionary against the TaskParameter attributes on the task's concrete
 * class. It throws a TaskException for the first required name that is missing; otherwise it
 * writes one debug line listing each declared parameter with its value and required flag.
 */
namespace Elnero.Playback.Client.Shared.Tasks
{
    using System.Collections.Generic;
    using Elnero.Playback.Client.Shared.Logging;
    using Elnero.Playback.Client.Shared.Tasks.Interfaces;
    using Reflection = Elnero.Playback.Shared.Reflection;

    /// <summary>
    /// Provides task validation methods
    /// </summary>
    public class TaskValidator
    {
        /// <summary>
        /// Local logger instance
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Validate Task Parameters
        /// </summary>
        /// <param name="task">Task to validate</param>
        /// <param name="parameters">Parameters to validate</param>
        public static void ValidateTaskParameters(ITask task, Dictionary<string, string> parameters)
        {
            // Keys in parameters that no attribute declares are never checked.
            var attributes = Reflection.GetCustomAttributes<TaskParameterAttribute>(task.GetType());
            if (attributes != null)
            {
                var debug = string.Empty;
                attributes.ForEach(tpa =>
                {
                    // Only the key's presence is checked, so a required key mapped to an empty
                    // value passes.
                    if (tpa.Required && !parameters.ContainsKey(tpa.Name))
                    {
                        // The throw ends the loop, so no debug line is logged for a failing task.
                        throw new TaskException("Required parameter [" + tpa.Name + "] not found");
                    }

                    string value;
                    // When an optional name is absent, TryGetValue leaves value null, and the
                    // entry reads "[Key] - [] ([False])".
                    parameters.TryGetValue(tpa.Name, out value);
                    debug += $"Task Parameter: [{tpa.Name}] - [{value}] ([{tpa.Required}]) ";
                });

                logger.DebugFormat("Task [{0}] ([{1}])", task.DisplayName, debug);
            }
        }
    }
}
