/*
 * Walks the graph of bill links stored as FlowLinkForestEntity rows, each pointing from a source
 * bill (name, id) to a target bill. The next and previous queries read one step; FindRootsAsync
 * climbs breadth-first to the topmost ancestors and BuildTreeAsync descends from a root,
 * optionally kept to a set of bills. ToFullTree then copies a tree, adding each bill's BillType
 * from IBillInformation.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Microsoft.EntityFrameworkCore;
using Mirero.Framework;
using Mirero.Saas.BillsForest.Share;
using Saas.BillsForest.Share;
using Saas.InnerData.BillInformation;

namespace Saas.BillsForest
{
    /// <summary>
    /// 单据关系: walks the links between bills.
    /// </summary>
    public interface IBillRelationForest : IDomainService
    {
        Task<List<LinkNode>> GetBillLinkNextAsync(string billId, string billName);

        Task<List<LinkNode>> GetBillLinkPrevAsync(string billId, string billName);

        Task<List<FlowLinkTarget>> GetBillAboutTargetAsync(string billId, string billName);

        Task<LinkNodeTree> GetBillChildTreeAsync(string billId, string billName);

        Task<List<LinkNodeTree>> GetBillForestAsync(string billId, string billName);

        Task<List<LinkNodeTree>> GetBillParentTreeAsync(string billId, string billName);

        Task<BillFullLinkNodeTree> GetFullBillOfLinkNodeTreeAsync(LinkNodeTree tree);

        Task<List<BillFullLinkNodeTree>> GetFullBillOfLinkForestAsync(List<LinkNodeTree> forest);
    }

    public class BillRelationForest : DomainService, IBillRelationForest
    {
        private readonly IRepository<FlowLinkForestEntity, long> _repository;
        private readonly IBillInformation _billInformation;

        public BillRelationForest(IRepository<FlowLinkForestEntity, long> repository, IBillInformation billInformation)
        {
            _repository = repository;
            _billInformation = billInformation;
        }

        /// <summary>
        /// 直接下游
        /// </summary>
        public virtual Task<List<LinkNode>> GetBillLinkNextAsync(string billId, string billName)
        {
            // Rows where this bill is the source; each row becomes one node for its target, so
            // duplicate link rows give duplicate nodes.
            return _repository.GetAll()
                .Where(l => l.SourceBillName == billName && l.SourceBillId == billId)
                .Select(l => new LinkNode { BillName = l.TargetBillName, BillId = l.TargetBillId })
                .ToListAsync();
        }

        /// <summary>
        /// 直接上游
        /// </summary>
        public virtual Task<List<LinkNode>> GetBillLinkPrevAsync(string billId, string billName)
        {
            return _repository.GetAll()
                .Where(l => l.TargetBillName == billName && l.TargetBillId == billId)
                .Select(l => new LinkNode { BillName = l.SourceBillName, BillId = l.SourceBillId })
                .ToListAsync();
        }

        public virtual async Task<List<FlowLinkTarget>> GetBillAboutTargetAsync(string billId, string billName)
        {
            var next = (await GetBillLinkNextAsync(billId, billName)).Select(n => new FlowLinkTarget { BillName = n.BillName, BillId = n.BillId, IsNext = true });
            var prev = (await GetBillLinkPrevAsync(billId, billName)).Select(n => new FlowLinkTarget { BillName = n.BillName, BillId = n.BillId, IsNext = false });
            // Downstream bills come first, then upstream ones; a bill linked both ways appears
            // twice, once with IsNext true and once false.
            return next.Concat(prev).ToList();
        }

        /// <summary>
        /// The bill as root with all its descendants.
        /// </summary>
        public virtual Task<LinkNodeTree> GetBillChildTreeAsync(string billId, string billName)
        {
            // No keep set, so every descendant is walked. The cycle guard covers only the current
            // path, so a bill reached by two routes repeats: with A→B, A→C, B→D and C→D, D appears
            // under both B and C.
            return BuildTreeAsync(new LinkNode { BillName = billName, BillId = billId }, new HashSet<(string, string)>(), null);
        }

        /// <summary>
        /// For each topmost ancestor, its whole downstream tree.
        /// </summary>
        public virtual async Task<List<LinkNodeTree>> GetBillForestAsync(string billId, string billName)
        {
            // The ancestor set is discarded; each root gets its own unrestricted tree, so a bill
            // under two roots shows in both.
            var (roots, _) = await FindRootsAsync(new LinkNode { BillName = billName, BillId = billId });
            var forest = new List<LinkNodeTree>();
            foreach (var root in roots)
            {
                forest.Add(await BuildTreeAsync(root, new HashSet<(string, string)>(), null));
            }
            return forest;
        }

        /// <summary>
        /// For each topmost ancestor, only the paths down to the bill.
        /// </summary>
        public virtual async Task<List<LinkNodeTree>> GetBillParentTreeAsync(string billId, string billName)
        {
            var (roots, ancestors) = await FindRootsAsync(new LinkNode { BillName = billName, BillId = billId });
            // The bill leaves the keep set so it is reached only as the target, where
            // BuildTreeAsync stops; every bill left in the set lies upstream of it.
            ancestors.Remove((billName, billId));
            var forest = new List<LinkNodeTree>();
            foreach (var root in roots)
            {
                // If the bill has no parents it is its own root, and the result is one tree
                // holding just the bill with no children.
                forest.Add(await BuildTreeAsync(root, new HashSet<(string, string)>(), ancestors, (billName, billId)));
            }
            return forest;
        }

        public virtual Task<BillFullLinkNodeTree> GetFullBillOfLinkNodeTreeAsync(LinkNodeTree tree)
        {
            return Task.FromResult(ToFullTree(tree));
        }

        public virtual Task<List<BillFullLinkNodeTree>> GetFullBillOfLinkForestAsync(List<LinkNodeTree> forest)
        {
            return Task.FromResult(forest.Select(ToFullTree).ToList());
        }

        private BillFullLinkNodeTree ToFullTree(LinkNodeTree tree)
        {
            // Copies the tree recursively; BillType is null when IBillInformation has no bill kind
            // of that name, as NullBillInformation answers for every name.
            return new BillFullLinkNodeTree
            {
                BillName = tree.BillName,
                BillId = tree.BillId,
                BillType = _billInformation.GetByBillName(tree.BillName)?.BillType,
                Children = tree.Children.Select(ToFullTree).ToList()
            };
        }

        /// <summary>
        /// The topmost ancestors of the bill (the bill itself when it has none) and all its ancestors.
        /// </summary>
        private async Task<(List<LinkNode>, HashSet<(string, string)>)> FindRootsAsync(LinkNode bill)
        {
            var roots = new List<LinkNode>();
            // Keys are (BillName, BillId); the bill is marked seen before the loop so a cycle back
            // to it is never queued again.
            var seen = new HashSet<(string, string)> { (bill.BillName, bill.BillId) };
            var queue = new Queue<LinkNode>(new[] { bill });
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                var parents = await GetBillLinkPrevAsync(node.BillId, node.BillName);
                // A bill with no parents is a root; each bill is queued at most once, so each root
                // is added once.
                if (parents.Count == 0)
                {
                    roots.Add(node);
                }
                // seen.Add is false for a bill already met, so only new parents are queued.
                // Example: C has parents A and B, B has parent A; A has no parents and becomes the
                // root, B's parent A is skipped, giving roots [A] and seen {C, A, B}.
                foreach (var parent in parents.Where(p => seen.Add((p.BillName, p.BillId))))
                {
                    queue.Enqueue(parent);
                }
            }
            // When every ancestor lies on a cycle, as with A→B→A, no bill lacks parents, so the
            // bill itself serves as the only root.
            if (roots.Count == 0)
            {
                roots.Add(bill);
            }
            return (roots, seen);
        }

        /// <summary>
        /// Walks down from the node; a bill already on the path (a cycle in the data) is not walked again.
        /// With keep set, only those bills and the target are followed, and the target is not walked below.
        /// </summary>
        private async Task<LinkNodeTree> BuildTreeAsync(LinkNode node, HashSet<(string, string)> path, HashSet<(string, string)> keep, (string, string) target = default)
        {
            var tree = new LinkNodeTree { BillName = node.BillName, BillId = node.BillId };
            var key = (node.BillName, node.BillId);
            // In the parent-tree walk the target is a leaf: its descendants are not shown.
            if (keep != null && key == target)
            {
                return tree;
            }
            path.Add(key);
            foreach (var child in await GetBillLinkNextAsync(node.BillId, node.BillName))
            {
                var childKey = (child.BillName, child.BillId);
                // path holds just the chain from the root to this node, so a child already on it
                // would close a cycle and is skipped: walking A→B→A from A, B gets no child.
                // target is compared only when keep is set, so its default matters nowhere else.
                if (!path.Contains(childKey) && (keep == null || keep.Contains(childKey) || childKey == target))
                {
                    tree.Children.Add(await BuildTreeAsync(child, path, keep, target));
                }
            }
            path.Remove(key);
            return tree;
        }
    }
}
