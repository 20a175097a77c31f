namespace TorroRen.GUI.Controls
{
    /// <summary>
    /// What a page answers when asked whether it can be shown: play it, skip it, or wait a little.
    /// </summary>
    public enum ReadyState
    {
        Ready,
        Skip,
        Wait
    }
}
