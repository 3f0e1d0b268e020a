using System;
using System.Threading.Tasks;

namespace Communication.Common
{
    static class DelayWorker
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the action on the thread pool after ms milliseconds; an exception is logged.
        /// </summary>
        public static void DelayInvoke(int ms, Action action)
        {
            Task.Delay(ms).ContinueWith(t =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
        }
    }
}
