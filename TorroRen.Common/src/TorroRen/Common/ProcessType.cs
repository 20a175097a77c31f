namespace TorroRen.Common
{
    /// <summary>
    /// Enum of x86, x64 or Unknown process types, with no data-contract attributes.
    /// </summary>
    public enum ProcessType
    {
        x86 = 0,
        x64 = 1,
        Unknown = 2
    }
}
