using TorroRen.Library;

namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// Hands out media elements initialised ahead of time, one per media type, replenishing itself.
    /// </summary>
    public interface IInitializedMediaElementBank
    {
        IMediaElement GetInitializedMediaElementByType(MediaType type);
    }
}
