using System;

namespace Elravex.Model
{
    /// <summary>
    /// Though marked Flags, the values count up from 0, so they cannot be combined as bits.
    /// </summary>
    [Flags]
    public enum SoureType
    {
        Local,//真机文件夹
        CameraRoll,//拍摄视频
        SdCard,//sd卡
        MediaLibrary,//媒体文件夹
        Upnp,
        Samba
    }
}
