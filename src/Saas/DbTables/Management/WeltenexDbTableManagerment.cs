/*
 * Keeps a registry of database tables and their columns and uses it to refresh copied values. The
 * live column list comes from information_schema via Dapper, on the connection and transaction of
 * the current EF Core unit of work. A registered column naming RefTableName marks a copy, and
 * AllUpdateRedundantData rewrites every such copy for one source row, checking each name against
 * the catalog before quoting it into the SQL.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.EntityFrameworkCore.Uow;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Mirero.SaasCore.Share.WeltenexDbTables;

namespace Saas.DbTables.Management
{
    public interface IWeltenexDbTableManagerment : IDomainService
    {
        Task<WeltenexDbTableDo> CreateAsync(WeltenexDbTableDo table);

        Task<WeltenexDbTableDo> UpdateAsync(WeltenexDbTableDo table);

        Task DeleteAsync(int id);

        Task<WeltenexDbTableDo> Get(int id);

        Task<List<WeltenexDbTableDo>> GetList(WeltenexDbTableGetListInputDo input);

        Task<int> GetListTotalCount(WeltenexDbTableGetListInputDo input);

        /// <summary>
        /// The table's columns as the database catalog has them.
        /// </summary>
        Task<List<WeltenexDbTableColumnDo>> GetColumns(string tableName);

        /// <summary>
        /// The table's columns as registered.
        /// </summary>
        Task<List<WeltenexDbTableColumnDo>> GetTableStructure(string tableName);

        /// <summary>
        /// In the tenant's rows, refreshes every registered copy of a column of row id of tableName.
        /// </summary>
        Task AllUpdateRedundantData(int tenantId, int id, string tableName);
    }

    public class WeltenexDbTableManagerment : DomainService, IWeltenexDbTableManagerment
    {
        private readonly IRepository<WeltenexDbTableDo> _tableRepository;
        private readonly IRepository<WeltenexDbTableColumnDo> _columnRepository;

        public WeltenexDbTableManagerment(IRepository<WeltenexDbTableDo> tableRepository, IRepository<WeltenexDbTableColumnDo> columnRepository)
        {
            _tableRepository = tableRepository;
            _columnRepository = columnRepository;
        }

        /// <summary>
        /// Needs an active unit of work that is an EfCoreUnitOfWork, or the cast or the call fails;
        /// GetColumns and AllUpdateRedundantData both run through this.
        /// </summary>
        private DatabaseFacade Database => ((EfCoreUnitOfWork)UnitOfWorkManager.Current).GetOrCreateDbContext().Database;

        public virtual async Task<WeltenexDbTableDo> CreateAsync(WeltenexDbTableDo table)
        {
            await _tableRepository.InsertAndGetIdAsync(table);
            return table;
        }

        public virtual async Task<WeltenexDbTableDo> UpdateAsync(WeltenexDbTableDo table)
        {
            // Get throws EntityNotFoundException for an unknown Id, so updating a missing table
            // fails here.
            var stored = await Get(table.Id);
            stored.TableName = table.TableName;
            stored.Remark = table.Remark;
            // The old columns are deleted and the incoming list takes their place, so the stored
            // columns afterwards are exactly table.Columns.
            stored.Columns.ForEach(c => _columnRepository.Delete(c));
            stored.Columns = table.Columns;
            return stored;
        }

        public virtual async Task DeleteAsync(int id)
        {
            var stored = await Get(id);
            stored.Columns.ForEach(c => _columnRepository.Delete(c));
            await _tableRepository.DeleteAsync(stored);
        }

        public virtual async Task<WeltenexDbTableDo> Get(int id)
        {
            return await _tableRepository.GetAllIncluding(t => t.Columns).FirstOrDefaultAsync(t => t.Id == id)
                ?? throw new Abp.Domain.Entities.EntityNotFoundException(typeof(WeltenexDbTableDo), id);
        }

        private IQueryable<WeltenexDbTableDo> Filtered(WeltenexDbTableGetListInputDo input)
        {
            // A null or empty Filter matches every table; otherwise TableName must contain it.
            return _tableRepository.GetAllIncluding(t => t.Columns)
                .Where(t => string.IsNullOrEmpty(input.Filter) || t.TableName.Contains(input.Filter));
        }

        public virtual Task<List<WeltenexDbTableDo>> GetList(WeltenexDbTableGetListInputDo input)
        {
            // Ordering by TableName keeps pages stable between calls; the count comes from the
            // same filter without Skip and Take.
            return Filtered(input).OrderBy(t => t.TableName).Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();
        }

        public virtual Task<int> GetListTotalCount(WeltenexDbTableGetListInputDo input)
        {
            return Filtered(input).CountAsync();
        }

        public virtual async Task<List<WeltenexDbTableColumnDo>> GetColumns(string tableName)
        {
            // current_schema() limits the lookup to the connection's schema and ordinal_position
            // keeps the column order; an unknown table gives an empty list, and only ColumnName
            // and DataType are filled.
            var columns = await Database.GetDbConnection().QueryAsync<WeltenexDbTableColumnDo>(
                "SELECT column_name AS \"ColumnName\", data_type AS \"DataType\" FROM information_schema.columns " +
                "WHERE table_schema = current_schema() AND table_name = @tableName ORDER BY ordinal_position",
                new { tableName }, Database.CurrentTransaction?.GetDbTransaction());
            return columns.ToList();
        }

        public virtual Task<List<WeltenexDbTableColumnDo>> GetTableStructure(string tableName)
        {
            // Several registrations with one name merge their columns; none gives an empty list.
            return _tableRepository.GetAll().Where(t => t.TableName == tableName).SelectMany(t => t.Columns).ToListAsync();
        }

        public virtual async Task AllUpdateRedundantData(int tenantId, int id, string tableName)
        {
            // Finds every registered column, in any table, whose RefTableName is tableName, paired
            // with the name of the table that holds it.
            var copies = await _tableRepository.GetAll()
                .SelectMany(t => t.Columns.Where(c => c.RefTableName == tableName).Select(c => new { t.TableName, Column = c }))
                .ToListAsync();
            // Each copy gets its own statement; the holding table must have a TenantId column and
            // the source table an Id column, or QuotedColumnsAsync throws before anything runs for
            // that copy.
            foreach (var copy in copies)
            {
                // Names cannot be parameters: each one must be a real column of the catalog before it is quoted into the statement.
                var table = await QuotedColumnsAsync(copy.TableName, copy.Column.ColumnName, copy.Column.RefKeyColumnName, "TenantId");
                // Example: Orders.CustomerName registered with RefTableName Customers,
                // RefColumnName Name, RefKeyColumnName CustomerId; for id 7 and tenant 3 this runs
                // UPDATE "Orders" SET "CustomerName" = (SELECT "Name" FROM "Customers" WHERE "Id"
                // = 7) WHERE "CustomerId" = 7 AND "TenantId" = 3. With no source row of that Id
                // the subquery gives NULL.
                var source = await QuotedColumnsAsync(tableName, copy.Column.RefColumnName, "Id");
                await Database.GetDbConnection().ExecuteAsync(
                    $"UPDATE {table[0]} SET {table[1]} = (SELECT {source[1]} FROM {source[0]} WHERE {source[2]} = @id) WHERE {table[2]} = @id AND {table[3]} = @tenantId",
                    new { id, tenantId }, Database.CurrentTransaction?.GetDbTransaction());
            }
        }

        /// <summary>
        /// The table and its columns, quoted, after checking that the catalog has them.
        /// </summary>
        private async Task<string[]> QuotedColumnsAsync(string tableName, params string[] columnNames)
        {
            // An unknown table yields no columns, so any name asked for it is reported missing;
            // the comparison is exact, case included.
            var columns = (await GetColumns(tableName)).Select(c => c.ColumnName).ToList();
            var missing = columnNames.FirstOrDefault(c => !columns.Contains(c));
            if (missing != null)
            {
                throw new Abp.UI.UserFriendlyException($"数据表[{tableName}]没有字段[{missing}]");
            }
            // Index 0 is the table and the columns follow in the order passed, each wrapped in
            // double quotes.
            return new[] { tableName }.Concat(columnNames).Select(n => "\"" + n + "\"").ToArray();
        }
    }
}
