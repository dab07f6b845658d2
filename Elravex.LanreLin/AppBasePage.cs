/*
 * Base page that gives derived pages shared helpers. These include a hidden, indeterminate
 * system-tray progress indicator they can toggle, and statistics start/end events keyed by the
 * runtime page type on each navigation. It also provides app-wide resource lookups, localization
 * of application bar texts, loading XAML from packaged resources, and toast messages. The two sort
 * properties read stored app settings on every access and fall back to defaults. The empty virtual
 * click handlers give derived pages something to override.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Info;
using Elravex.LanreLin.Resources;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Markup;
using System.Windows.Media.Animation;

using Elravex.Utils;

using Microsoft.Xna.Framework;
using System.Windows.Input;
using Elravex.Download;
using Coding4Fun.Toolkit.Controls;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Utils;
using Elravex.Model;
using System.Windows.Navigation;
using Elravex.Utils.Statistic;

namespace Elravex.LanreLin
{
    public class AppBasePage : PhoneApplicationPage
    {

        protected static SortOrderType VideoSortOrderType
        {
            get
            {
                // Not cached, so a changed setting takes effect on the next read. With nothing
                // stored, the default is Name.
                return AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.Name);
            }
        }

        protected static bool VideoSortOrderDirection
        {

            get
            {
                // Falls back to true when no value has been stored.
                return AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
            }

        }

        public AppBasePage()
        {
            // Each page gets its own indicator in its constructor. It stays invisible until
            // SetProgress(true) is called.
            var indicator = new ProgressIndicator();
            indicator.IsVisible = false;
            indicator.IsIndeterminate = true;
            SystemTray.SetProgressIndicator(this, indicator);

        }

        public void SetProgress(bool show)
        {
            // The null check avoids a NullReferenceException when no indicator can be reached.
            if (SystemTray.ProgressIndicator != null)
                SystemTray.ProgressIndicator.IsVisible = show;
        }

        #region 统计

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // GetType().Name gives the derived class name, for example "AboutPage", so each end
            // event pairs with the matching start event for that page.
            StatisticsHelper.onPageEnd(GetType().Name);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Records the back-stack depth each time a page is arrived at.
            Log.LogValue = "BackStack: " + NavigationService.BackStack.Count().ToString();
            StatisticsHelper.onPageStart(GetType().Name);
        }
        #endregion

        #region 资源工具方法
        /// <summary>
        /// 获取 XAML Apps打包的应用程序栏资源.
        /// </summary>
        protected ApplicationBar GetApplicationBarByName(string name)
        {
            object resource = GetResource(name);

            if (resource == null)
                return null;

            // A missing resource returns null above. A resource of another type makes this cast
            // throw InvalidCastException.
            return (ApplicationBar)resource;

        }

        /// <summary>
        /// 获取设置的ApplicationBarProperty属性
        /// </summary>
        protected ApplicationBar GetApplicationBarByProperty()
        {
            var appBar = this.GetValue(
              PhoneApplicationPage.ApplicationBarProperty) as ApplicationBar;
            return appBar;
        }

        /// <summary>
        /// 本地化sender
        /// </summary>
        /// <param name="applicationBar"></param>
        protected void Localize(IApplicationBar applicationBar, string[] buttonStrings, string[] menuItemStrings = null)
        {
            // A null bar makes the call a no-op. Either string array may be null to leave that
            // group untouched.
            if (applicationBar == null)
                return;

            if (buttonStrings != null)
                SetButtonTexts(applicationBar, buttonStrings);

            if (menuItemStrings != null)
                SetMenuItemTexts(applicationBar, menuItemStrings);
        }

        protected void SetMenuItemTexts(IApplicationBar applicationBar, string[] menuItemStrings)
        {
            //menu items
            for (int i = 0; i < applicationBar.MenuItems.Count && i < menuItemStrings.Length; ++i)
            {
                if (!string.IsNullOrEmpty(menuItemStrings[i]))
                    ((ApplicationBarMenuItem)applicationBar.MenuItems[i]).Text = menuItemStrings[i];
            }
        }

        protected void SetButtonTexts(IApplicationBar applicationBar, string[] buttonStrings)
        {
            //Button
            for (int i = 0; i < applicationBar.Buttons.Count && i < buttonStrings.Length; ++i)
            {
                // Same rules as the menu loop: it stops at the shorter length, skips null or empty
                // strings, and assumes each button is an ApplicationBarIconButton.
                if (!string.IsNullOrEmpty(buttonStrings[i]))
                    ((ApplicationBarIconButton)applicationBar.Buttons[i]).Text = buttonStrings[i];
            }
        }

        protected T LoadXamlAndGetShape<T>(Uri uri)
        {

            string xaml;
            // GetResourceStream returns null when the resource is not found. Reading Stream on the
            // next line would then throw.
            StreamResourceInfo resourceInfo = Application.GetResourceStream(uri);

            // Read its contents as string:
            using (StreamReader strReader = new StreamReader(resourceInfo.Stream))
            {
                xaml = strReader.ReadToEnd();
            }
            // Turn the XAML into actual objects:
            return (T)XamlReader.Load(xaml);

        }

        protected object GetResource(string name)
        {
            // Every lookup is logged, including those made through the string and style helpers.
            Elravex.Utils.Singleton<Elravex.Utils.Log>.Instance.WriteLog("-- AppBasePage get resource {0}", name);
            var value = Application.Current.Resources[name];
            return value;
        }

        protected string GetStringResource(string name)
        {
            var value = GetResource(name);
            // Because of `as`, the result is null both when the resource is missing and when it is
            // not a string.
            if (value != null)
                return value as string;
            return null;
        }

        protected Style GetStyleResource(string name)
        {
            var value = GetResource(name);
            // Like the string helper, this returns null both for a missing resource and for a
            // non-Style value.
            if (value != null)
                return value as Style;
            return null;
        }

        /// <summary>
        /// Base implementations do nothing. Pages that wire these handlers override them.
        /// </summary>
        public virtual void SortOrderListPicker_Click(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        public virtual void VideoMoveingListPicker_Click(object sender, SelectionChangedEventArgs e)
        {

        }



        #endregion

        /// <summary>
        /// Show toast message
        /// 
        /// <param name="millisecond">Time,320-4000</param>
        /// </summary>
        public void ShowToast(string msg, int millisecond = 2000)
        {
            ToastPrompt tp = new ToastPrompt();
            tp.Message = msg;
            // The duration is passed to the toast exactly as given, with no range check here.
            tp.MillisecondsUntilHidden = millisecond;
            tp.Show();
        }

    }
}
