/*
 * Pairs a media element with a flag recording whether it was taken from the queue, as one
 * read-only result.
 */
using TorroRen.GUI.Controls;

namespace TorroRen.GUI.SimpleWinForms
{
    public class PeekedMediaElement
    {
        public IMediaElement MediaElement { get; }
        public bool IsFromQueue { get; }

        public PeekedMediaElement(IMediaElement mediaElement, bool isFromQueue)
        {
            this.MediaElement = mediaElement;
            this.IsFromQueue = isFromQueue;
        }
    }
}
