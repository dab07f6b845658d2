/*
 * Selects how a progress bar is shown: Progress (0) or percentage (1).
 */
using System;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// 进度条显示样式
    /// </summary>
    public enum DisplayType
    {
        Progress = 0x000,

        percentage
    }

}
