/*
 * Maps ChatCacheEntity rows to the tbl_chatcache set in a SQLite database whose file path comes
 * from QiUtil.getSqlitePath.
 */
using Microsoft.EntityFrameworkCore;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context
{
    /// <summary>
    /// 聊天缓存
    /// </summary>
    internal class ChatCacheContext : DbContext
    {
        /// <summary>
        /// 聊天缓存
        /// </summary>
        public virtual DbSet<ChatCacheEntity> tbl_chatcache { get; set; }

        // 配置数据库
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Leaves the options untouched if they are already configured; otherwise a path such
            // as app.db becomes the connection string Data Source=app.db;.
            if (!optionsBuilder.IsConfigured)
            {
                var connstr = QiUtil.getSqlitePath();
                optionsBuilder.UseSqlite("Data Source=" + connstr + ";");
            }
        }
    }
}
