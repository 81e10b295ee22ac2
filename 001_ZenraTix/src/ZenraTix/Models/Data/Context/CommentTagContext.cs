/*
 * Entity Framework Core context for querying and saving CommentTagEntity rows in a SQLite database
 * file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    internal class CommentTagContext : DbContext {
        /// <summary>
        /// The property is named tbl_tag, so by EF Core convention that is the table name, unless
        /// the entity type sets another.
        /// </summary>
        public virtual DbSet<CommentTagEntity> tbl_tag { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                optionsBuilder.UseSqlite($"Data Source=" + path + @";");
            }
        }
    }
}
