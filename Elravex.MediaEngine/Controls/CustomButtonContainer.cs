/*
 * Grid that gathers its CanCustom buttons once loaded and hands them button descriptions in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Elravex.MediaEngine.Controls
{
    public class CustomButtonContainer : Grid
    {
        public List<CustomButton> CustomButtons
        {
            get;
            private set;
        }

        public CustomButtonContainer()
        {
            if (CustomButtons == null)
            {
                this.CustomButtons = new List<CustomButton>();
            }

            this.Loaded += PlayerButtonContainer_Loaded;
        }

        /// <summary>
        /// Replaces the list on each Loaded; until then it is empty, so UpdateCustomButton assigns
        /// nothing.
        /// </summary>
        void PlayerButtonContainer_Loaded(object sender, RoutedEventArgs e)
        {
            this.CustomButtons =
                this.GetVisualChildren()
                .OfType<CustomButton>()
                .Where(b => b.CanCustom)
                .ToList();
        }

        /// <summary>
        /// Pairs infos with buttons by index. With 5 infos and 3 buttons, infos 0 to 2 go to
        /// buttons 0 to 2 and the rest are ignored.
        /// </summary>
        public void UpdateCustomButton(IList<CustomButtonInfo> infoList)
        {
            if (this.CustomButtons == null)
            {
                return;
            }

            int count = Math.Min(infoList.Count, this.CustomButtons.Count);
            for (int i = 0; i < count; i++)
            {
                this.CustomButtons[i].ButtonInfo = infoList[i];
            }
        }

    }
}
