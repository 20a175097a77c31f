/*
 * Stretch modes; None is zero and so the default. Center and Centre are distinct values.
 */
namespace Elnero.Playback.Client.Shared.Enumerations {
    public enum Stretch {
        None,
        Fill,
        Uniform,
        UniformToFill,
        Center,
        Centre,
        DownscaleOnly,
        FillAndCrop,
        ForceNone,
        LetterBox,
        Original,
        Zoom
    }
}
