/*
 * One audio track read from the JSON "index" and "language" fields; AudioTrackInfo picks the
 * current track by Index.
 */
using System.Runtime.Serialization;

namespace Elravex.MediaEngine.Primitives
{
    /// <summary>
    /// 音轨信息
    /// </summary>
    [DataContract]
    public class SoundTrack
    {
        [DataMember(Name = "index")]
        public int Index { get; set; }
        [DataMember(Name = "language")]
        public string Language { get; set; }
    }
}
