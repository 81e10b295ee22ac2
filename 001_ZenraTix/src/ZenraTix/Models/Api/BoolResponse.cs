namespace ZenraTix.Models.Api
{
    /// <summary>
    /// 通用结果
    /// </summary>
    public class BoolResponse
    {
        public int code { get; set; }
        public bool result { get; set; }
        public string message { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
        public string user_id { get; set; } = string.Empty;
        public bool? receive_balance_reminder { get; set; }
        public long? balance_reminder_version { get; set; }
    }
}
