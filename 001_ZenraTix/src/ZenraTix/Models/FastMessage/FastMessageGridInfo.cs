namespace ZenraTix.Models.FastMessage
{
    /// <summary>
    /// 快捷话术列表查询结果
    /// </summary>
    public class FastMessageGridInfo
    {
        public int totalpage { get; set; } = 1;
        public List<FastMessageItemInfo> items { get; set; } = new();
    }
}
