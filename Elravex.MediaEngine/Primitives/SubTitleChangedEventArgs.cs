/*
 * Event data that builds a SubTitle from text and a duration in milliseconds; for example, 2500
 * becomes a 2.5-second TimeSpan.
 */
using System;
using System.Windows;

namespace Elravex.MediaEngine.Primitives
{
	public class SubTitleChangedEventArgs : RoutedEventArgs
	{
		public SubTitle Sub { get; internal set; }

		public SubTitleChangedEventArgs(string text, double duration)
		{
			Sub = new SubTitle()
			{
				Text = text,
				Duration = TimeSpan.FromMilliseconds(duration)
			};
		}
	}
}
