using System;

namespace TorroRen.Playlist.Models
{
    public static class ExecutionPriorityExtensions
    {
        /// <summary>
        /// Convert <see cref="ExecutionPriority" /> to <see cref="DoubleBufferableInterruptType"/>
        /// </summary>
        /// <param name="priority"><see cref="ExecutionPriority" /> value</param>
        /// <returns>The converted <see cref="DoubleBufferableInterruptType"/> value</returns>
        /// <exception cref="ArgumentException">If value is a <see cref="ExecutionPriority" /> but not a <see cref="DoubleBufferableInterruptType"/></exception>
        public static DoubleBufferableInterruptType GetDoubleBufferableInterruptType(this ExecutionPriority priority)
        {
            if (Enum.IsDefined(typeof(DoubleBufferableInterruptType), (int) priority))
            {
                return (DoubleBufferableInterruptType) priority;
            }

            throw new ArgumentException(priority + " is not a valid value of type DoubleBufferableInterruptType");
        }

        /// <summary>
        /// Verifies if an execution priority is a double-buffable interrupt type.
        /// </summary>
        /// <param name="priority">The execution priority</param>
        /// <returns><c>true</c> if and only if the priority is a double-bufferable interrupt</returns>
        public static bool IsDoubleBufferableInterruptType(this ExecutionPriority priority)
        {
            return Enum.IsDefined(typeof(DoubleBufferableInterruptType), (int)priority);
        }
    }
}
