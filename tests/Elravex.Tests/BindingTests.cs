/*
 * Checks that XAML loaded at runtime keeps its bindings in step with a view model: a TextBlock
 * bound to Title, a ToggleSwitch bound two-way to Enabled, and a LongListSelector whose item
 * template passes each file name through PrefixConverter. BoundModel raises PropertyChanged from
 * its setters, and its Files collection reports its own changes. Load parses the XAML into a new
 * UserControl and only then sets the DataContext, and ItemTexts reads back what each item
 * container shows. Each test checks the first values, changes the model, checks that the UI
 * follows, and in the first test replaces the DataContext.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// A view model as the pages' are: properties that tell their changes, a collection that tells
    /// its own.
    /// </summary>
    public class BoundModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as "first" so the first assertion can read the bound text without setting
        /// anything.
        /// </summary>
        string _title = "first";
        /// <summary>
        /// Defaults to false, so the toggle bound to it starts unchecked.
        /// </summary>
        bool _enabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get { return _title; }
            // The field is set before the notice is raised, so a binding that reads Title in its
            // handler gets the new value.
            set { _title = value; Changed("Title"); }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; Changed("Enabled"); }
        }

        /// <summary>
        /// Get-only: the list is never replaced, so additions reach the LongListSelector through
        /// the collection's own change events rather than PropertyChanged; it starts with one item,
        /// "a.mp4".
        /// </summary>
        public ObservableCollection<string> Files { get; } = new ObservableCollection<string> { "a.mp4" };

        void Changed(string name)
        {
            // With no subscriber yet, as before the XAML is bound, a change raises nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    public class PrefixConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With ConverterParameter "file" and the item "a.mp4" this gives "file: a.mp4"; a null
            // parameter concatenates as empty and gives ": a.mp4".
            return parameter + ": " + value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the one-way template binding uses this converter, so nothing ever converts
            // back.
            throw new NotSupportedException();
        }
    }

    public class BindingTests
    {
        /// <summary>
        /// The template's binding has no path, so its source is the item string itself; the
        /// converter is found through its x:Name as a StaticResource.
        /// </summary>
        const string Xaml = @"
<UserControl xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
             xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
             xmlns:t='clr-namespace:Elravex.Tests'
             xmlns:phone='clr-namespace:Microsoft.Phone.Controls;assembly=Microsoft.Phone'>
  <UserControl.Resources>
    <t:PrefixConverter x:Name='Prefix'/>
  </UserControl.Resources>
  <StackPanel>
    <TextBlock x:Name='Title' Text='{Binding Title}'/>
    <phone:ToggleSwitch x:Name='Switch' IsChecked='{Binding Enabled, Mode=TwoWay}'/>
    <phone:LongListSelector x:Name='List' ItemsSource='{Binding Files}'>
      <phone:LongListSelector.ItemTemplate>
        <DataTemplate>
          <TextBlock Text='{Binding Converter={StaticResource Prefix}, ConverterParameter=file}'/>
        </DataTemplate>
      </phone:LongListSelector.ItemTemplate>
    </phone:LongListSelector>
  </StackPanel>
</UserControl>";

        static UserControl Load(BoundModel model)
        {
            var root = new UserControl();
            // Loading into the existing root lets root.FindName resolve the x:Name elements.
            System.Windows.Markup.XamlLoader.Load(XElement.Parse(Xaml), root);
            // Set after loading, so every binding in the tree picks the model up from the
            // inherited DataContext.
            root.DataContext = model;
            return root;
        }

        static string[] ItemTexts(UserControl root)
        {
            var list = (LongListSelector)root.FindName("List");
            // Each container is cast to ContentControl and its Content to the template's
            // TextBlock; any other shape throws an InvalidCastException.
            return list.ItemContainers.Select(c => ((TextBlock)((ContentControl)c).Content).Text).ToArray();
        }

        [Fact]
        public void ListsShowTheirItemsThroughTheTemplateAndFollowTheModel()
        {
            TestEnvironment.OnUi(() =>
            {
                var model = new BoundModel();
                var root = Load(model);
                var title = (TextBlock)root.FindName("Title");
                Assert.Equal("first", title.Text);
                Assert.Equal(new[] { "file: a.mp4" }, ItemTexts(root));

                // Both changes go to the model only; the assertions below pass only if the notices
                // reach the UI.
                model.Title = "second";
                model.Files.Add("b.mp3");
                Assert.Equal("second", title.Text);
                Assert.Equal(new[] { "file: a.mp4", "file: b.mp3" }, ItemTexts(root));

                // After the DataContext is swapped, the old model's later changes must not reach
                // the TextBlock, so "stale" leaves "other" in place.
                root.DataContext = new BoundModel { Title = "other" };
                Assert.Equal("other", title.Text);
                model.Title = "stale";
                Assert.Equal("other", title.Text);
            });
        }

        [Fact]
        public void ATwoWayInputWritesBackToTheModel()
        {
            TestEnvironment.OnUi(() =>
            {
                var model = new BoundModel();
                var toggle = (ToggleSwitch)Load(model).FindName("Switch");
                Assert.False(toggle.IsChecked);

                // A tap flips IsChecked to true, and the TwoWay binding writes it into Enabled;
                // setting Enabled back to false must uncheck the toggle.
                toggle.RaiseGesture(UIElement.TapOf, new GestureEventArgs());
                Assert.True(model.Enabled);
                model.Enabled = false;
                Assert.False(toggle.IsChecked);
            });
        }
    }
}
