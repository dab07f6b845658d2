/*
 * Bit flags for media kinds; All combines Video and Music into 3.
 */
using System;

namespace Elravex.Model
{
    [Flags]
    public enum MediaType : int
    {
        Video = 1,
        Music = 2,

        Audio = Music,
        All = Video | Music,
    }
}
