/*
 * Enumerations for player state, error code and player kind. Many members are aliases that share
 * another member's value, so Playing equals Started, Buffering equals Opening, and ToString may
 * print either name.
 */
using System;

namespace Elravex.MediaEngine.Primitives
{
    /// <summary>
    /// Each distinct value is a separate bit, so states can be combined: Opened | Paused is 144.
    /// </summary>
    [Flags]
    public enum PlayerState
    {
        Failed = 65536,
        Unloaded = 1,
        Loaded = 4,
        Opening = 8,
        Opened = 16,
        Started = 32,
        Paused = 128,
        Stoped = 256,
        Closed = 512,

        Playing = Started,
        Pause = Paused,
        Stop = Stoped,
        Stopped = Stoped,
        PlayEnded = Stoped,
        Error = Failed,
        HWPlayerError = Failed,
        ReadingHeader = Opening,
        Buffering = Opening,

        Default = Unloaded,
        Init = Loaded,
    }

    /// <summary>
    /// Error_Success is 0 and the next four members take 1 to 4 in order; every later name maps
    /// onto one of those four.
    /// </summary>
    public enum PlayerErrorCode
    {
        Error_Success = 0,
        Error_OpenFailed,
        Error_MediaSourceError,
        Error_AudioCodec,
        Error_UnknownException,

        NativeError = Error_OpenFailed,
        UnsupportFormat = Error_MediaSourceError,
        SourceFormatNotSupported = Error_MediaSourceError,
        HWErrorMP3FileError = Error_MediaSourceError,
        AudoCodecUnsupport = Error_AudioCodec,
        NativeException = Error_UnknownException,
        HWErrorUNKNOW = Error_UnknownException,

        OpenFailed = Error_OpenFailed,
        DecodeFailed = Error_UnknownException,
        AudioCodecNotSupported = Error_AudioCodec
    }

    /// <summary>
    /// Values 1, 2, 4 and 8 are distinct bits, although the enum has no Flags attribute.
    /// </summary>
    public enum MediaPlayerType
    {
        PlayerType_Video = 0x001,
        PlayerType_Music = 0x002,
        PlayerType_Stream = 0x004,
        PlayerType_UpnpRenderControl = 0x0008
    }
}
