/*
 * Menu ids numbered from 0 for Main up to 7, with Unknown pinned at 999.
 */
namespace Elravex.MediaEngine.Menu
{
    public enum MenuIdentify
    {
        Menu_Id_Main = 0x0000,

        Menu_Id_CustomButton,

        Menu_Id_PlayList,

        Menu_Id_PlayListStyle,

        Menu_Id_AudioTrack,

        Menu_Id_Subtitle,

        Menu_Id_PlayBackRate,

        Menu_Id_AutoClose,

        Menu_Id_Unknown = 999
    }
}
