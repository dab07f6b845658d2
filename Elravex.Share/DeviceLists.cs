/*
 * Declares the shared vocabulary for network share devices: combinable device-type flags, online
 * state, content kinds with alias names, and the device interfaces with their content operations.
 */
using Elravex.Model;
using Elravex.Utils;
using System;
using Elravex.Common;

namespace Elravex.Share
{
    /// <summary>
    /// Values are distinct bits so types can be combined, e.g. 1 | 2 = 3 for media and render
    /// servers.
    /// </summary>
    [Flags]
    public enum DeviceType
    {
        UPNP_MEDIASERVER = 1,
        UPNP_RENDERSERVER = 2,
        SAMBA_SERVER = 4,

        /// <summary>
        /// An alias with value 1, so MediaServer and UPNP_MEDIASERVER are the same bit and compare
        /// equal.
        /// </summary>
        MediaServer = UPNP_MEDIASERVER
    }

    public enum DeviceState
    {
        DEVICE_ONLINE,
        DEVICE_OFFLINE
    }

    public interface IDevice
    {
        String Title { get; }
        DeviceType DeviceType { get; }
    }

    public enum DeviceContentType
    {
        CONTENT_TYPE_CONTAINER,
        CONTENT_TYPE_ITEM,

        /// <summary>
        /// These four aliases reuse the two values, so Folder equals CONTENT_TYPE_CONTAINER (0) and
        /// File equals CONTENT_TYPE_ITEM (1).
        /// </summary>
        DEVICE_CONTENT_FOLDER = CONTENT_TYPE_CONTAINER,
        DEVICE_CONTENT_FILE = CONTENT_TYPE_ITEM,
        Folder = CONTENT_TYPE_CONTAINER,
        File = CONTENT_TYPE_ITEM
    }

    public interface INetShareDevice : IDevice
    {
        bool HasContent { get; }
        DeviceContent getContent(DeviceContent root);
        bool EqualTo(object obj);
    }

    public enum DeviceContentOperation
    {
        Add,
        Remove
    }
}
