/*
 * Lets a task run without being awaited while still observing its failure.
 */
using Microsoft.AppCenter.Analytics;
using System;
using System.Threading.Tasks;


namespace DalleLia
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Exceptions are caught only when onException is given. Otherwise the filter fails, and
        /// the exception escapes this async void method.
        /// </summary>
        public static async void SafeFireAndForget(this Task task, bool returnToCallingContext, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(returnToCallingContext);
            }
            catch (Exception ex) when (onException != null)
            {
                Analytics.TrackEvent("CATCH: " + ex.Message);

                onException(ex);
            }
        }
    }
}
