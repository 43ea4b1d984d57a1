/*
 * Await a task and discard any exception. One form returns a task, and the async void form lets
 * callers drop it without waiting.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LorveDor.Installer
{
	public static class Extensions
	{
		public static async Task IgnoreExceptionsAsync(this Task task)
		{
			try
			{
				await task.ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception)
			{
			}
		}

		public static async void FireAndForgetSafe(this Task task)
		{
			try
			{
				await task.ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception)
			{
			}
		}
	}
}
