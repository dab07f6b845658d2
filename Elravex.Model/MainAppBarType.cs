namespace Elravex.Model
{
    /// <summary>
    /// App bar layout for each page and mode.
    /// </summary>
    public enum MainAppBarType
    {
        None,

        MainAppBarForAllVideos, //首页的videos
        MainAppBarForAllVideosEdit, //首页的video编辑

        MainAppBarForAllMusic, //首页的music
        MainAppBarForAllMusicEdit, //首页的music编辑

        MainAppBarForFolders, //首页的目录

        MainAppBarForHistory, //首页历史

        MainAppBarForMore, //更多页

        MainAppBarForNearbyDevice, //附近设备

        MainAppBarForFolderVideos, //目录页

        MainAppBarForFolderVideosCanDelete, //目录删除页
        MainAppBarForFolderVideosCanRemove,//目录移除页
        MainAppBarForFolderVideosEdit, //目录编辑页

        MainAppBarForFolderVideosOperation,//目录操作
        MainAppBarForFolderVideosOperationReadonly,//目录操作

        /// <summary>
        /// Download transfer page bar and its loading state.
        /// </summary>
        TransferAppBar,//下载
        TransferAppBarLoading,

        AppBarDefault,
        AppBarEdit,

        /// <summary>
        /// App bar modes for the Weibo pages.
        /// </summary>
        WeiboAppBarForMainBody,
        WeiboAppBarForVideo,
        WeiboAppBarForVideoEdit,
        WeiboAppBarForRepost,
        WeiboAppBarForComment,

        /// <summary>
        /// The names the pages use; each is also the x:Key of its bar in the page's resources.
        /// </summary>
        Index,
        AllVideos,
        VideoFolder,
        AllMusics,
        MusicFolder,
        Folders,
        History,
        Others,
        NetShareDevice,
        Sort,
        SelectionEnabled,
        SortFolder,
        SortFolderDefault,
        VideoInFolderToNormal,
        VideoInFolderToEditActive,
        Weibo_Page_MainBody,
        Weibo_Page_Video,
        Weibo_Page_Video_SelectMode,
        Weibo_Page_Comment,
        Weibo_Page_Repost,

    }
}
