/*
 * Wraps a phone chooser's Completed event in a Task, so callers can await the chooser's result
 * instead of handling the event.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Phone.Tasks;

namespace Elravex.LanreLin
{
	public static class ExtensionMethods
	{
		public static Task<TTaskEventArgs> ShowAsync<TTaskEventArgs>(
			this ChooserBase<TTaskEventArgs> chooser)
			where TTaskEventArgs : TaskEventArgs
		{
			var tcs = new TaskCompletionSource<TTaskEventArgs>();
			EventHandler<TTaskEventArgs> completed = null;
			// Detaches itself before completing, so each ShowAsync call sets its task's result
			// only once.
			completed = (s, e) =>
			{
				chooser.Completed -= completed;
				tcs.SetResult(e);
			};
			chooser.Completed += completed;
			chooser.Show();
			return tcs.Task;
		}
	}
}
