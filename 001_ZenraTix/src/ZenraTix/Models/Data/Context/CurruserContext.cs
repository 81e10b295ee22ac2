/*
 * Entity Framework Core context for querying and saving CurruserEntity rows in a SQLite database
 * file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Data.Context {
    /// <summary>
    /// Declared public, so code outside this assembly can create and use this context.
    /// </summary>
    public class CurruserContext : DbContext {
        public virtual DbSet<CurruserEntity> tbl_curruser { get; set; }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            if (!optionsBuilder.IsConfigured) {
                string path = QiUtil.getSqlitePath();
                optionsBuilder.UseSqlite($"Data Source=" + path + @";");
            }
        }
    }
}
