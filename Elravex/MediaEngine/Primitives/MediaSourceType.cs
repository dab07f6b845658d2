/*
 * Kind of media source, with five values from File 0 to PlayQueue 4. The rest are aliases: Offline
 * equals Downloading 1.
 */
namespace Elravex.MediaEngine.Primitives
{
    public enum MediaSourceType
    {
        File,
        Downloading,
        Url,
        NetRadio,
        PlayQueue,

        Local = File,
        Web = Url,
        WEB = Url,
        Downloading_Video = Downloading,
        UriSource = File,
        Network = Url,
        Offline = Downloading,

        SOURCE_TYPE_NETWORK = Url,
    }
}
