/*
 * Three role states; None is zero and so the enum's default.
 */
namespace Elnero.Playback.Client.Shared.Enumerations {
    public enum MasterSlaveState {
        None,
        Master,
        Slave
    }
}
