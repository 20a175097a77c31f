/*
 * Internal set of eight conflict-check modes, each naming which mix of same ad, category and
 * content type counts as a clash.
 */
namespace Elnero.Playback.LoopGenerator.Enumerations
{
    internal enum ConflictCheckMode
    {
        AdsWithSameCategory,
        AdsWithDifferentCategory,
        AnyContentTypeWithSameCategory,
        AdsWithSameCategoryOrSameAd,
        AnyContentTypeWithSameCategoryOrSameAd,
        SameContentTypeOrSameCategoryOrSameAd,
        SameAd,
        SameCategoryOrSameAd,
    }
}
