// Stand-in for AxShockwaveFlashObjects.AxShockwaveFlash, the Windows Forms wrapper of the Shockwave Flash
// ActiveX control (Flash.ocx), which exists only on Windows with Flash installed and which no package registry
// serves. Only the members the player's Flash element calls on Windows: it keeps the loaded movie, loop flag,
// scale mode and play state, and shows nothing.
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public class AxShockwaveFlash : Control
    {
        public string Movie { get; set; }

        public bool Loop { get; set; }

        public int ScaleMode { get; set; }

        public bool Playing { get; private set; }

        public int FrameNum { get; private set; }

        public void LoadMovie(int layer, string url)
        {
            Movie = url;
            FrameNum = 0;
        }

        public void Play()
        {
            Playing = true;
        }

        public void Stop()
        {
            Playing = false;
        }

        public void StopPlay()
        {
            Playing = false;
        }

        public void Rewind()
        {
            FrameNum = 0;
        }
    }
}
