using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Quaretia.Shared.Data;

/// <summary>
/// 大类/群发任务的状态
/// </summary>
public enum MassBroadcastTaskStatus
{
    /// <summary>
    /// 尚未开始，但可以开始
    /// </summary>
    NotStarted,

    /// <summary>
    /// 进行中
    /// </summary>
    Running,

    /// <summary>
    /// 已完成，此时增量获客会自动开启新群发任务
    /// </summary>
    Completed,

    /// <summary>
    /// 任务已取消
    /// </summary>
    Cancelled,

    /// <summary>
    /// 未能完成任务，如API全部异常的情况
    /// </summary>
    Failed,

    /// <summary>
    /// 任务已暂停执行
    /// </summary>
    Paused
}

/// <summary>
/// 大类/群发接收者的状态
/// </summary>
public enum MassBroadcastRecipientStatus
{
    /// <summary>
    /// 尚未发送，会等待任务开始
    /// </summary>
    Pending,

    /// <summary>
    /// 已发送
    /// </summary>
    Sent,

    /// <summary>
    /// 发送失败
    /// </summary>
    Failed,

    /// <summary>
    /// 已跳过。查看操作栏内容以知更多细节
    /// </summary>
    Skipped
}
