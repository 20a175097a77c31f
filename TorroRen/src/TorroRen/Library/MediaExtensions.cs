/*
 * Groups file extensions by kind of media: image, video, URL shortcut and HTML. Each entry is
 * upper case with its leading dot, so a match needs an extension in that same form or a
 * case-insensitive comparison.
 */
using System;

namespace TorroRen.Library
{
    public static class MediaExtensions
    {
        public static readonly String[] Image = { ".PNG", ".JPG", ".JPEG", ".BMP", ".GIF" };

        public static readonly String[] Video = { 
        ".MP4", ".M4V",                 // MP4 videos 
        ".WMV", ".AVI",                 // Windows Media Player
        ".DIVX",                        // DiVX
        ".FLV",                         // Flash
        ".MPG", ".MPEG",                // Various MPEG specifications
        ".MOV",                         // Apple
        ".WEBM", ".OGG"                 // HTML5
        };

        public static readonly String[] Url = { ".URL" };
        public static readonly String[] Html = { ".HTML", ".HTM" };
    }
}
