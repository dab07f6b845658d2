/*
 * Event data carrying a buffering progress value; with the parameterless constructor, Progress
 * stays 0 and remains publicly settable.
 */
using System;
using System.Windows;

namespace Elravex.MediaEngine.Primitives
{
	public class BufferProgressChangedEventArgs : RoutedEventArgs
	{
		public double Progress { get; set; }

		public BufferProgressChangedEventArgs(double progress)
		{
			Progress = progress;
		}

		public BufferProgressChangedEventArgs()
		{
		}
	}
}
