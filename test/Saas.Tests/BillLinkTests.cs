using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Mirero.Framework;
using Mirero.Framework.BillPushed;
using Mirero.Framework.BillPushed.Dto;
using Mirero.Framework.BillsForest.Dto;
using Mirero.Saas.BillsForest.Share;
using Saas.BillPushed.Domain;
using Xunit;

namespace Saas.Tests
{
    [Collection("Saas")]
    public class BillLinkTests
    {
        private const string Order = "PurchaseOrder", Receipt = "PurchaseReceipt", Invoice = "PurchaseInvoice", Payment = "Payment";
        private readonly SaasFixture _fixture;
        private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8);

        public BillLinkTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Orders R1 and R2 both lead to receipt A, which leads to invoices B and C; B leads to payment D.
        /// </summary>
        private async Task InsertForestAsync(params (string, string, string, string)[] extra)
        {
            var links = new[] { (Order, "R1", Receipt, "A"), (Order, "R2", Receipt, "A"), (Receipt, "A", Invoice, "B"), (Receipt, "A", Invoice, "C"), (Invoice, "B", Payment, "D") }.Concat(extra);
            var repository = _fixture.Resolve<IRepository<FlowLinkForestEntity, long>>();
            await _fixture.WithUnitOfWorkAsync(null, async () =>
            {
                foreach (var (sourceName, sourceId, targetName, targetId) in links)
                {
                    await repository.InsertAsync(new FlowLinkForestEntity { SourceBillName = sourceName, SourceBillId = sourceId + _run, TargetBillName = targetName, TargetBillId = targetId + _run });
                }
            });
        }

        private string Shape(BillFullLinkNodeTree tree)
        {
            var children = tree.Children.Count == 0 ? "" : "(" + string.Join(",", tree.Children.Select(Shape)) + ")";
            return tree.BillId.Replace(_run, "") + ":" + tree.BillType + children;
        }

        private async Task<T> CallAsync<T>(Func<IFlowLinkForestAppService, Task<T>> call)
        {
            var result = default(T);
            var admin = await _fixture.CreateUserAsync(null, null, new[] { "Pages" });
            await _fixture.AsUserAsync(admin, async () => result = await call(_fixture.Resolve<IFlowLinkForestAppService>()));
            return result;
        }

        [Fact]
        public async Task Lower_and_upper_reaches_gather_the_links_of_every_named_kind()
        {
            var source = Random.Shared.NextInt64(1, long.MaxValue);
            var repository = _fixture.Resolve<IRepository<LinkDownBase, long>>();
            await _fixture.WithUnitOfWorkAsync(null, async () =>
            {
                await repository.InsertAsync(new LinkDownBase { SourceType = 101, SourceId = source, TargetType = 102, TargetId = source });
                await repository.InsertAsync(new LinkDownBase { SourceType = 101, SourceId = source, TargetType = 103, TargetId = source });
                await repository.InsertAsync(new LinkDownBase { SourceType = 102, SourceId = source, TargetType = 103, TargetId = source });
            });
            var user = await _fixture.CreateUserAsync(null, null, new[] { "Pages" });
            IMgUpperAndLower service = null;
            await _fixture.AsUserAsync(user, async () =>
            {
                service = _fixture.Resolve<IMgUpperAndLower>();
                var lower = await service.GetLowerReachesAsync(new EditQueryPageRequestUpperAndLowerDto { SourceName = Order, SourceId = source, TargetNames = new() { Receipt, Invoice } });
                Assert.Equal(new[] { 102, 103 }, lower.Select(l => l.TargetType));
                var upper = await service.GetUpperReachesAsync(new EditQueryPageRequestUpperAndLowerDto { TargetName = Invoice, TargetId = source, SourceNames = new() { Order, Receipt } });
                Assert.Equal(new[] { 101, 102 }, upper.Select(l => l.SourceType));
            });
            var unknown = await Assert.ThrowsAsync<UserFriendlyException>(() => _fixture.AsUserAsync(user, () => service.GetLowerReachesAsync(new EditQueryPageRequestUpperAndLowerDto { SourceName = Order, TargetNames = new() { "Nope" } })));
            Assert.Equal("请检查下游单据基础信息!", unknown.Message);
            await Assert.ThrowsAsync<UserFriendlyException>(() => _fixture.AsUserAsync(user, () => service.GetUpperReachesAsync(new EditQueryPageRequestUpperAndLowerDto { TargetName = "Nope", SourceNames = new() { Order } })));
            var withoutPages = await _fixture.CreateUserAsync(null);
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => _fixture.AsUserAsync(withoutPages, () => _fixture.Resolve<IMgUpperAndLower>().GetLowerReachesAsync(new EditQueryPageRequestUpperAndLowerDto { SourceName = Order, TargetNames = new() })));
            Assert.IsType<AbpAuthorizationException>(refused.GetBaseException());
        }

        [Fact]
        public async Task GetAllPaged_gives_a_sorted_page_and_the_total()
        {
            await InsertForestAsync();
            var page = await CallAsync(s => s.GetAllPagedAsync(new FlowLinkForestPagedSortingResultRequestDto { PageNumber = 0, ItemsPerPage = 3, SortingProperty = "Id", Ascending = false }));

            var total = 0;
            await _fixture.WithUnitOfWorkAsync(null, async () => total = await _fixture.Resolve<IRepository<FlowLinkForestEntity, long>>().CountAsync());
            Assert.Equal(total, page.TotalCount);
            Assert.Equal(new[] { "D", "C", "B" }, page.Items.Select(i => i.TargetBillId.Replace(_run, "")));
        }

        [Fact]
        public async Task Next_prev_and_about_target_give_the_direct_links()
        {
            await InsertForestAsync();
            var next = await CallAsync(s => s.GetBillLinkNextAsync("A" + _run, Receipt));
            var prev = await CallAsync(s => s.GetBillLinkPrevAsync("A" + _run, Receipt));
            var about = await CallAsync(s => s.GetBillAboutTargetAsync("B" + _run, Invoice));

            Assert.Equal(new[] { "B", "C" }, next.Select(n => n.BillId.Replace(_run, "")).OrderBy(i => i));
            Assert.Equal(new[] { "R1", "R2" }, prev.Select(n => n.BillId.Replace(_run, "")).OrderBy(i => i));
            Assert.Equal(new[] { "A:False", "D:True" }, about.Select(n => n.BillId.Replace(_run, "") + ":" + n.IsNext).OrderBy(i => i));
        }

        [Fact]
        public async Task Child_tree_forest_and_parent_tree_carry_each_bills_type_and_stop_at_a_cycle()
        {
            await InsertForestAsync((Payment, "D", Receipt, "A"));
            var child = await CallAsync(s => s.GetBillChildTreeAsync("A" + _run, Receipt));
            var forest = await CallAsync(s => s.GetBillForestAsync("B" + _run, Invoice));
            var parents = await CallAsync(s => s.GetBillParentTreeAsync("B" + _run, Invoice));

            Assert.Equal("A:102(B:103(D:104),C:103)", Shape(child));
            Assert.Equal(new[] { "R1:101(A:102(B:103(D:104),C:103))", "R2:101(A:102(B:103(D:104),C:103))" }, forest.Select(Shape).OrderBy(s => s));
            Assert.Equal(new[] { "R1:101(A:102(B:103))", "R2:101(A:102(B:103))" }, parents.Select(Shape).OrderBy(s => s));
        }
    }
}
