using System.Windows.Forms;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// Something media element controls are added to: a zone or a form of its own.
    /// </summary>
    public interface IMediaElementContainable
    {
        Control.ControlCollection ControlGroup { get; }
    }
}
