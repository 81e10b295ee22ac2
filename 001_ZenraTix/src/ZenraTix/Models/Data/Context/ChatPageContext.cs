/*
 * Entity Framework Core context for querying and saving ChatPageEntity rows in a SQLite database
 * file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    internal class ChatPageContext : DbContext {
        /// <summary>
        /// By EF Core convention the table is named after this property, tbl_chatpage, unless the
        /// entity type sets its own name.
        /// </summary>
        public virtual DbSet<ChatPageEntity> tbl_chatpage { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                optionsBuilder.UseSqlite($"Data Source=" + path + @";");
            }
        }
    }
}
