using System;

namespace Elravex.MediaEngine
{
    /// <summary>
    /// 播放器播放列表的播放模式
    /// </summary>
    public enum PlayListStyle
    {
        /// <summary>
        /// 单一
        /// </summary>
        Single,
        /// <summary>
        /// 顺序
        /// </summary>
        Sequence,
        /// <summary>
        /// 循环
        /// </summary>
        Circle,
        /// <summary>
        /// 重复
        /// </summary>
        Repeat,
        /// <summary>
        /// 随机
        /// </summary>
        Random,

        Style_None = Single,
        Style_Step = Sequence,
        Style_Circle = Circle,
        Style_Single = Repeat,
        Style_Random = Random,

        Cycle = Circle,
        Shuffle = Random
    }
}
