/*
 * Entity Framework Core context for querying and saving CommentChatsetEntity rows in a SQLite
 * database file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    internal class CommentChatsetContext : DbContext {
        /// <summary>
        /// By EF Core convention the table is named tbl_commentchatset after this property, unless
        /// the entity type sets its own name.
        /// </summary>
        public virtual DbSet<CommentChatsetEntity> tbl_commentchatset { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                optionsBuilder.UseSqlite($"Data Source=" + path + @";");
            }
        }
    }
}
