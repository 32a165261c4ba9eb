using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
    /// <summary>
    /// Graph node for one top-level type of an optimizable assembly; its nested types are charged
    /// to it.
    /// </summary>
    public class TypeDependencyNode : DependencyNode
    {
        /// <summary>
        /// Initializes the node of <paramref name="type"/>.
        /// </summary>
        /// <param name="type">The top-level type.</param>
        public TypeDependencyNode(TypeDefinition type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Gets the type this node stands for.
        /// </summary>
        public TypeDefinition Type { get; private set; }

        /// <summary>
        /// Returns the full name of the type.
        /// </summary>
        public override string ToString()
        {
            return this.Type.FullName;
        }
    }
}
