/*
 * Fixed GUIDs for content types; Spot compares the first design's ContentTypeID against these,
 * held static readonly because a Guid cannot be const.
 */
using System;

namespace Elnero.Playback.LoopGenerator.Enumerations
{
    public static class ContentType
    {
        public static readonly Guid Advertising = new Guid("E1E4C872-9CC0-4ADE-BE9C-B9B92E72DD4E");
        public static readonly Guid Editorial = new Guid("229CD76C-ACDE-418E-A807-87FCADDC0918");
        public static readonly Guid Filler = new Guid("794C4FB2-ED2B-441C-8EA5-6785A7B830A3");
    }
}
