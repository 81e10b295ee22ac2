namespace ZenraTix.TransControls.Leads;

/// <summary>
///  线索页面目前包含的标签页栏目枚举
/// </summary>
public enum LeadPage
{
    /// <summary>
    /// 概述
    /// </summary>
    Overview,
    
    /// <summary>
    /// 我的选择
    /// </summary>
    MyDetails,
    
    /// <summary>
    /// 搜索
    /// </summary>
    Details,
    
    /// <summary>
    /// 动态
    /// </summary>
    Activities,
    
    /// <summary>
    /// 设置
    /// </summary>
    Settings,
    
    /// <summary>
    /// 同步
    /// </summary>
    Sync
}
