/*
 * Entity Framework Core context for CommentEntity rows in a SQLite file, with foreign key
 * enforcement turned on for its connection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    internal class CommentContext : DbContext {
        public virtual DbSet<CommentEntity> tbl_comment { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                // Foreign Keys=True makes SQLite enforce the schema's foreign key constraints on
                // this connection, so writes that break them fail.
                optionsBuilder.UseSqlite($"Data Source=" + path + @";Foreign Keys=True;");
            }
        }
    }
}
