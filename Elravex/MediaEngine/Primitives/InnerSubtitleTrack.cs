/*
 * Maps subtitle-track JSON of the form {"subtitletracks": [{"index": …, "language": …}]} onto
 * InnerSubInfo and picks the selected track. Parse deserializes with DataContractJsonSerializer.
 * CurrentIndex is not part of the JSON and is set by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Elravex.MediaEngine.Primitives
{
    [DataContractAttribute]
    public class InnerSubTrack
    {
        /// <summary>
        /// 字幕轨道的索引
        /// </summary>
        [DataMemberAttribute(Name = "index")]
        public Int32 Index
        {
            get;
            set;
        }

        /// <summary>
        /// 字幕轨道的标题
        /// </summary>
        [DataMemberAttribute(Name = "language")]
        public String Title
        {
            // Filled from the JSON key "language".
            get;
            set;
        }
    }

    /// <summary>
    /// 内部字幕
    /// </summary>
    [DataContractAttribute]
    public class InnerSubInfo
    {
        /// <summary>
        /// 字幕列表
        /// </summary>
        [DataMemberAttribute(Name = "subtitletracks")]
        public List<InnerSubTrack> SubList
        {
            get;
            set;
        }

        /// <summary>
        /// 当前字幕轨道的索引
        /// </summary>
        [IgnoreDataMember]
        public int CurrentIndex
        {
            get;
            set;
        }

        /// <summary>
        /// 当前字幕轨道
        /// </summary>
        [IgnoreDataMember]
        public InnerSubTrack CurrentTrack
        {
            get
            {
                if (SubList == null || SubList.Count() == 0)
                {
                    return null;
                }
                // Matches a track's Index value, not its position in the list. Returns null if no
                // track matches, and throws if two tracks share that index. CurrentIndex starts at
                // 0.
                return SubList.SingleOrDefault(t => t.Index == CurrentIndex);
            }
        }

        /// <summary>
        /// 解析内部字幕的json数据
        /// </summary>
        /// <param name="json"></param>
        /// <returns>转换之后的内部字幕对象，如果解释引发错误返回null</returns>
        public static InnerSubInfo Parse(String json)
        {
            try
            {
                var dcjs = new DataContractJsonSerializer(typeof(InnerSubInfo));
                using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    try
                    {
                        var info = dcjs.ReadObject(stream);
                        return info as InnerSubInfo;
                    }
                    catch (SerializationException)
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as null or malformed JSON, gives null instead of an exception.
                return null;
            }
        }
    }
}
