// Stand-in for AxShockwaveFlashObjects.AxShockwaveFlash, the Windows Forms wrapper of the Shockwave Flash
// ActiveX control (Flash.ocx), which exists only on Windows with Flash installed and which no package registry
// serves. Only the members the player's Flash element calls on Windows: it keeps the loaded movie, loop flag
// and scale mode, and shows nothing.
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public class AxShockwaveFlash : Control
    {
        public string Movie { get; set; }

        public bool Loop { get; set; }

        public int ScaleMode { get; set; }

        public void LoadMovie(int layer, string url)
        {
            Movie = url;
        }

        public void Play()
        {
        }

        public void Stop()
        {
        }

        public void StopPlay()
        {
        }

        public void Rewind()
        {
        }
    }
}
