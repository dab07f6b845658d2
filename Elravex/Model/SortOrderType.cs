/*
 * Sort orders for media lists: the five primary members take implicit values 0 to 4, and every
 * later member is an alias that shares one of those values.
 */
namespace Elravex.Model
{
    //排序方式
    public enum SortOrderType
    {
        //最大文件
        OrderByFileSize,
        //文件名字
        OrderByFileName,
        //视频长度
        OrderByTimeLong,
        //创建时间
        OrderByCreationTime,
        //最近播放
        OrderByLastPlayTime,

        /// <summary>
        /// Aliases equal their targets, so Size == OrderByFileSize (0), a switch cannot list both
        /// as cases, and ToString may return either name.
        /// </summary>
        Size = OrderByFileSize,
        Name = OrderByFileName,
        Length = OrderByTimeLong,
        Date = OrderByCreationTime,
        PlayTime = OrderByLastPlayTime,

        NAME = OrderByFileName,

        size = OrderByFileSize,
        el = OrderByFileName,
        duration = OrderByTimeLong,
        date = OrderByCreationTime,
        play = OrderByLastPlayTime
    };
}
