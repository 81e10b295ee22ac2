using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenraTix.Models.ChatSet
{
    /// <summary>
    /// 应用数量变化后的后台任务
    /// </summary>
    internal static class ChatsetTaskService
    {
        private static readonly object SyncRoot = new();
        private static CancellationTokenSource? _statisticsCts;

        /// <summary>
        /// 应用增删后延迟上报应用统计，短时间内多次变化只上报一次
        /// </summary>
        public static void ScheduleStatisticsRefresh()
        {
            CancellationTokenSource cts = new();
            lock (SyncRoot)
            {
                _statisticsCts?.Cancel();
                _statisticsCts = cts;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                    await new ChatSetHelper().countChatset();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    QiLog.error(ex, "ScheduleStatisticsRefresh error!");
                }
            });
        }
    }
}
