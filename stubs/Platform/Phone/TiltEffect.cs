// Stand-in for the Windows Phone Toolkit's TiltEffect (Microsoft.Phone.Controls): the kinds of
// element that tilt under a finger are kept; nothing is drawn here, so nothing tilts.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Controls
{
    public static class TiltEffect
    {
        public static readonly List<Type> TiltableItems = new List<Type>();
    }
}
