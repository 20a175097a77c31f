/*
 * Linux directory type that adds nothing to the shared SystemIO directory class it inherits.
 */
namespace TorroRen.IO.Unix {
    public class Directory : Elnero.Playback.Client.Shared.IO.SystemIO.Directory {
    }
}
