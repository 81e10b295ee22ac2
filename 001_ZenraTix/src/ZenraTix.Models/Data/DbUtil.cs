namespace ZenraTix.Models.Data
{
    /// <summary>
    /// 数据库主键生成
    /// </summary>
    internal class DbUtil
    {
        private static long _lastId;

        /// <summary>
        /// 生成新的主键ID（时间戳毫秒*1000 + 序号，保证递增且大于0）
        /// </summary>
        public long buildNewId()
        {
            long candidate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
            while (true)
            {
                long last = Interlocked.Read(ref _lastId);
                long next = Math.Max(candidate, last + 1);
                if (Interlocked.CompareExchange(ref _lastId, next, last) == last)
                {
                    return next;
                }
            }
        }
    }
}
