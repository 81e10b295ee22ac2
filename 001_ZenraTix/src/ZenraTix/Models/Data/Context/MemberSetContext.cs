/*
 * Entity Framework Core context for querying and saving MemberSetEntity rows in a SQLite database
 * file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    internal class MemberSetContext : DbContext {
        public virtual DbSet<MemberSetEntity> tbl_memberset { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                // For a path of data.db this yields the connection string Data Source=data.db;
                // with no further settings.
                optionsBuilder.UseSqlite($"Data Source=" + path + @";");
            }
        }
    }
}
