/*
 * Pairs a ready state with an optional reason text; built without arguments, it starts as Ready.
 */
namespace TorroRen.GUI.Controls
{
    public class MediaElementReadyState
    {
        public ReadyState State { get; set; }
        public string Reason { get; set; }

        public MediaElementReadyState() : this(ReadyState.Ready)
        {
        }

        public MediaElementReadyState(ReadyState state)
        {
            State = state;
        }
    }
}
