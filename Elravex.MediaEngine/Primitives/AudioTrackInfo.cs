/*
 * Deserializes JSON holding an "audiotracks" array of SoundTrack entries and a "current" index
 * with DataContractJsonSerializer. It then resolves the current track by matching that index
 * against each track's Index field, not by list position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Elravex.MediaEngine.Primitives
{
    [DataContract]
    public class AudioTrackInfo
    {
        [DataMember(Name = "audiotracks")]
        public List<SoundTrack> TrackList { get; set; }

        private int _currentTrackIndex = 0;
        [DataMember(Name = "current")]
        public int CurrentTrackIndex
        {
            get { return _currentTrackIndex; }
            set { _currentTrackIndex = value; }
        }

        /// <summary>
        /// Tracks with Index 1 and 2 and a current index of 2 give the second track. The result is
        /// null when the list is missing or empty, or when no Index matches. Two tracks with the
        /// same Index make SingleOrDefault throw.
        /// </summary>
        [IgnoreDataMember]
        public SoundTrack Current
        {
            get
            {
                if(TrackList == null || TrackList.Count() == 0)
                {
                    return null;
                }

                return TrackList.SingleOrDefault(t => t.Index == CurrentTrackIndex);
            }
        }

        /// <summary>
        /// Returns null on any failure. The inner catch handles malformed JSON; the outer one
        /// covers the rest, such as a null json string failing in GetBytes.
        /// </summary>
        public static AudioTrackInfo Parse(string json)
        {
            try
            {
                var ser = new DataContractJsonSerializer(typeof(AudioTrackInfo));

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    try
                    {
                        return ser.ReadObject(stream) as AudioTrackInfo;
                    }
                    catch (SerializationException)
                    {
                        return null;
                    }
                }
            }
            catch(Exception)
            {
                return null;
            }
        }
    }
}
