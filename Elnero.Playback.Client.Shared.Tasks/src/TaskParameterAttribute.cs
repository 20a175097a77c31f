namespace Elnero.Playback.Client.Shared.Tasks
{
    using System;

    /// <summary>
    /// Task Parameter Attribute for validating tasks
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class TaskParameterAttribute : Attribute
    {
        /// <summary>
        /// Task Parameter Attribute for validating tasks
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="required">Whether parameter is required</param>
        public TaskParameterAttribute(string name, bool required)
        {
            this.Name = name;
            this.Required = required;
        }

        /// <summary>
        /// Gets the parameter name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets whether this task parameter is required
        /// </summary>
        public bool Required { get; }
    }
}
