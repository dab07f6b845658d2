/*
 * Decoder kinds with only three distinct values: software 0, hardware 1 and unknown -1. Every
 * other name is an alias, so Ffmpeg == VLCDecoder is true.
 */
namespace Elravex.MediaEngine.Primitives
{
    public enum DecoderType
    {
        DECODE_SW,
        DECODE_HW,
        DECODE_UNKNOWN  = -1,

        Ffmpeg = DECODE_SW,
        AVEngine = DECODE_SW,
        VLCDecoder = DECODE_SW,
        System = DECODE_HW,
        MediaElement = DECODE_HW,
        FFmpegDecoder = DECODE_SW,
        SOFT_DECODER = DECODE_SW,

        Software = DECODE_SW,
        FfmpegDotNetCodec = DECODE_SW,
        Hardware = DECODE_HW,
        ILostInTranslationCodec = DECODE_HW,

        DECODER_LIBAV = DECODE_SW,
    }
}
