using System.Collections.Generic;

namespace C1.Silverlight.XapOptimizer.Analysis
{
    /// <summary>
    /// Node of the dependency graph: a part of an assembly and the nodes it uses.
    /// </summary>
    public class DependencyNode
    {
        /// <summary>
        /// Initializes a node with no dependencies.
        /// </summary>
        public DependencyNode()
        {
            this.Dependencies = new List<DependencyNode>();
        }

        /// <summary>
        /// Gets the nodes this node uses, each once, in the order they were linked.
        /// </summary>
        public ICollection<DependencyNode> Dependencies { get; private set; }

        /// <summary>
        /// Records that <paramref name="from"/> uses <paramref name="to"/>; a null on either side
        /// links nothing.
        /// </summary>
        /// <param name="from">The node that uses the other.</param>
        /// <param name="to">The node that is used.</param>
        public static void Link(DependencyNode from, DependencyNode to)
        {
            if (from == null || to == null || from.Dependencies.Contains(to))
            {
                return;
            }

            from.Dependencies.Add(to);
        }
    }
}
