/*
 * Player buttons and default menu actions numbered from 0 for Button_Play up to 30 for
 * Menu_PrintVisualTree, so the menu region starts at 17.
 */
namespace Elravex.MediaEngine.Primitives
{
    public enum PlayerButtonType
    {
        Button_Play = 0x0000,

        Button_Pause,

        Button_FastForward,

        Button_FastBackward,

        Button_Next,

        Button_Preview,

        Button_Lock,

        Button_UnLock,

        Button_PlayListStyle,

        Button_Strech,

        Button_Setting,

        Button_SubTitleSwitch,

        Button_AudioTrackSwitch,

        Button_DecorderSwitch,

        Button_ShowPlayList,
        
        Button_Capture,

        Button_ShowMainMenu,


        #region menu default button
        
        Menu_Show_PlaybackRate,

        Menu_PlayNext,

        Menu_PlayCurrent,

        Menu_ChangePlaySytle,

        Menu_ChangeSubTitle,

        Menu_ChangeInnerSubTitle,

        Menu_ChangeAudioTrack,

        Menu_Show_CustomButton,

        Menu_Show_PlayList,

        Menu_Show_PlayListStyle,

        Menu_show_Audiotrack,

        Menu_show_Subtitle,

        Menu_Share_Capture,

        Menu_PrintVisualTree,
        #endregion

        /// <summary>
        /// Pinned at 999 so it never collides with the sequential values, which stop at 30.
        /// </summary>
        Button_Unknown = 999
    }
}
