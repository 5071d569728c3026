/*
 * Exercises the bill-link services on rows the tests insert themselves. Upper and lower reaches
 * are read through IMgUpperAndLower on LinkDownBase rows, and paging, neighbours and trees come
 * from IFlowLinkForestAppService on a fixed forest. The forest links R1 and R2 to A, A to B and C,
 * and B to D, and each id has the run suffix added so rows from other runs in the shared database
 * stay apart. Shape turns a tree into text such as A:102(B:103) for comparison.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Mirero.Framework;
using Mirero.Framework.BillPushed;
using Mirero.Framework.BillPushed.Dto;
using Mirero.Framework.BillsForest.Dto;
using Mirero.Saas.Authorization.Users;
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
        /// <summary>
        /// Each xUnit test gets a new instance, so each test has its own suffix.
        /// </summary>
        private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8);

        public BillLinkTests(SaasFixture fixture)
        {
            _fixture = fixture;
        }

        private async Task InsertForestAsync(params (string, string, string, string)[] extra)
        {
            // Order, Receipt, Invoice and Payment appear in trees as types 101 to 104; extra adds
            // links such as a cycle.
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
            // Children are joined in service order, and the leaf shows no parentheses.
            var children = tree.Children.Count == 0 ? "" : "(" + string.Join(",", tree.Children.Select(Shape)) + ")";
            return tree.BillId.Replace(_run, "") + ":" + tree.BillType + children;
        }

        /// <summary>
        /// Calls here run as a user with no permissions, which these forest queries accept.
        /// </summary>
        private Task<T> CallAsync<T>(Func<IFlowLinkForestAppService, Task<T>> call) => _fixture.CallAsync(new User(), call);

        [Fact]
        public async Task Lower_and_upper_reaches_gather_the_links_of_every_named_kind()
        {
            // A random id keeps these three links apart from rows left by other runs.
            var id = Random.Shared.NextInt64(1, long.MaxValue);
            var repository = _fixture.Resolve<IRepository<LinkDownBase, long>>();
            await _fixture.WithUnitOfWorkAsync(null, async () =>
            {
                foreach (var (source, target) in new[] { (101, 102), (101, 103), (102, 103) })
                {
                    await repository.InsertAsync(new LinkDownBase { SourceType = source, SourceId = id, TargetType = target, TargetId = id });
                }
            });
            var user = await _fixture.CreateUserAsync(null, null, new[] { "Pages" });
            Task<List<T>> AsAsync<T>(User caller, Func<IMgUpperAndLower, Task<List<T>>> call) => _fixture.CallAsync(caller, call);
            var lower = new EditQueryPageRequestUpperAndLowerDto { SourceName = Order, SourceId = id, TargetNames = new() { Receipt, Invoice } };
            var upper = new EditQueryPageRequestUpperAndLowerDto { TargetName = Invoice, TargetId = id, SourceNames = new() { Order, Receipt } };

            // From 101 the links go to 102 and 103, and both are among the named targets.
            Assert.Equal(new[] { 102, 103 }, (await AsAsync(user, s => s.GetLowerReachesAsync(lower))).Select(l => l.TargetType));
            Assert.Equal(new[] { 101, 102 }, (await AsAsync(user, s => s.GetUpperReachesAsync(upper))).Select(l => l.SourceType));
            lower.TargetNames.Add("Nope");
            // Any unknown name in TargetNames fails the whole query with a user-facing message.
            Assert.Equal("请检查下游单据基础信息!", (await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(user, s => s.GetLowerReachesAsync(lower)))).Message);
            upper.TargetName = "Nope";
            await Assert.ThrowsAsync<UserFriendlyException>(() => AsAsync(user, s => s.GetUpperReachesAsync(upper)));
            // The target name is still unknown, yet a user with no permissions gets an
            // authorization error, so the permission check runs before names are validated. The
            // error may arrive wrapped, hence GetBaseException.
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => AsAsync(new User(), s => s.GetUpperReachesAsync(upper)));
            Assert.IsType<AbpAuthorizationException>(refused.GetBaseException());
        }

        [Fact]
        public async Task Paging_and_the_direct_links_of_a_bill()
        {
            await InsertForestAsync();
            // TotalCount covers every row in the table, from any test, so it is compared with the
            // repository count rather than five.
            var page = await CallAsync(s => s.GetAllPagedAsync(new FlowLinkForestPagedSortingResultRequestDto { ItemsPerPage = 3, SortingProperty = "Id" }));
            string Ids(IEnumerable<LinkNode> nodes) => string.Join(",", nodes.Select(n => n.BillId.Replace(_run, "")).OrderBy(i => i));

            Assert.Equal(await _fixture.CallAsync<IRepository<FlowLinkForestEntity, long>, int>(new User(), r => r.CountAsync()), page.TotalCount);
            // With Ascending left unset, Id sorts descending, so the three newest links come
            // first: D, C, B.
            Assert.Equal(new[] { "D", "C", "B" }, page.Items.Select(i => i.TargetBillId.Replace(_run, "")));
            Assert.Equal("B,C", Ids(await CallAsync(s => s.GetBillLinkNextAsync("A" + _run, Receipt))));
            Assert.Equal("R1,R2", Ids(await CallAsync(s => s.GetBillLinkPrevAsync("A" + _run, Receipt))));
            // B's source A is reported with IsNext false and its target D with IsNext true.
            Assert.Equal(new[] { "A:False", "D:True" }, (await CallAsync(s => s.GetBillAboutTargetAsync("B" + _run, Invoice))).Select(n => n.BillId.Replace(_run, "") + ":" + n.IsNext).OrderBy(i => i));
        }

        [Fact]
        public async Task Child_tree_forest_and_parent_tree_carry_each_bills_type_and_stop_at_a_cycle()
        {
            // Adds D to A, closing the cycle A, B, D, A.
            await InsertForestAsync((Payment, "D", Receipt, "A"));
            var child = await CallAsync(s => s.GetBillChildTreeAsync("A" + _run, Receipt));
            var forest = await CallAsync(s => s.GetBillForestAsync("B" + _run, Invoice));
            var parents = await CallAsync(s => s.GetBillParentTreeAsync("B" + _run, Invoice));

            // D's link back to A is not followed, so the tree ends at D.
            Assert.Equal("A:102(B:103(D:104),C:103)", Shape(child));
            // Built from B, the forest starts at the roots R1 and R2, each holding A's full
            // subtree.
            Assert.Equal(new[] { "R1:101(A:102(B:103(D:104),C:103))", "R2:101(A:102(B:103(D:104),C:103))" }, forest.Select(Shape).OrderBy(s => s));
            // The parent tree keeps only the path from each root down to B, so C and D are left
            // out.
            Assert.Equal(new[] { "R1:101(A:102(B:103))", "R2:101(A:102(B:103))" }, parents.Select(Shape).OrderBy(s => s));
        }
    }
}
