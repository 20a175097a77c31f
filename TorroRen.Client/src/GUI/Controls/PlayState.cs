/*
 * Three stages named after a media element's Enqueue, Play and Stop.
 */
namespace TorroRen.GUI.Controls
{
    public enum PlayState
    {
        Enqueued,
        Playing,
        Stopped
    }
}
