/*
 * A job's name and id; IJob<T> adds the job's data.
 */
namespace Elnero.Playback.Client.Shared.Kernel.Interfaces {
    public interface IJob {
        string Name { get; }

        string JobId { get; }
    }

    public interface IJob<T> : IJob {
        T Data { get; }
    }
}
