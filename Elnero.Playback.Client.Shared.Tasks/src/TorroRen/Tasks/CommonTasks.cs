/*
 * Identifiers that the task classes return from their ID property.
 */
namespace TorroRen.Tasks
{
    public enum CommonTasks
    {
        ConfigurationSetValue,
        ConfigurationGetValue,
        RestartClient
    }
}
