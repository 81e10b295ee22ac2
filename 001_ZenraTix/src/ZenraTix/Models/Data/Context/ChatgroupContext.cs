/*
 * Entity Framework Core context over ChatgroupEntity rows, connecting to SQLite at the path that
 * QiUtil.getSqlitePath returns when the context is configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    internal class ChatgroupContext : DbContext {
        public virtual DbSet<ChatgroupEntity> tbl_chatgroup { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                // The connection string is built by plain concatenation, so a path of x.db gives
                // Data Source=x.db; as the whole string.
                optionsBuilder.UseSqlite($"Data Source=" + path + @";");
            }
        }
    }
}
