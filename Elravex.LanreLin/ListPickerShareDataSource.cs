/*
 * Supplies the share-target labels for a list picker, built from localized resources.
 */
using Elravex.LanreLin.Resources;
using System.Collections.Generic;

namespace Elravex.LanreLin
{
    public class ListPickerShareDataSource
    {
        public List<string> ShareList
        {
            get
            {
                // A new list is built on every read, so changes made by one caller don't reach the
                // next.
                return new List<string>()
                {
                    "",
                    AppResources.ShareToSinaWeiboName,
                    AppResources.ShareToWeChatZone,
                    AppResources.ShareToWeChatFriend
                };
            }
        }
    }
}
