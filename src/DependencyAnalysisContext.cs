using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
    /// <summary>
    /// Holds the dependency graph of the optimizable assemblies: a node for each of their top-level
    /// types, the markup nodes, and the methods that create objects through reflection.
    /// </summary>
    public class DependencyAnalysisContext
    {
        private readonly Dictionary<string, TypeDependencyNode> typeNodes = new Dictionary<string, TypeDependencyNode>();
        private readonly List<DependencyNode> nodes = new List<DependencyNode>();

        /// <summary>
        /// Initializes a context for the given assemblies.
        /// </summary>
        /// <param name="optimizableAssemblies">The assemblies whose types the graph holds.</param>
        public DependencyAnalysisContext(IEnumerable<AssemblyDefinition> optimizableAssemblies)
        {
            this.OptimizableAssemblies = optimizableAssemblies.ToList();
            this.ReflectionSources = new List<MethodDefinition>();
        }

        /// <summary>
        /// Gets the assemblies whose types the graph holds.
        /// </summary>
        public IEnumerable<AssemblyDefinition> OptimizableAssemblies { get; private set; }

        /// <summary>
        /// Gets the methods that create objects through reflection.
        /// </summary>
        public ICollection<MethodDefinition> ReflectionSources { get; private set; }

        /// <summary>
        /// Gets the markup nodes added to the graph.
        /// </summary>
        public IEnumerable<XamlDependencyNode> XamlDependencyNodes
        {
            get { return this.nodes.OfType<XamlDependencyNode>(); }
        }

        /// <summary>
        /// Makes and registers the node of a top-level type, or returns the one it has.
        /// </summary>
        /// <param name="type">The top-level type.</param>
        /// <returns>The node of the type.</returns>
        public TypeDependencyNode Create(TypeDefinition type)
        {
            TypeDependencyNode node;
            if (!this.typeNodes.TryGetValue(type.FullName, out node))
            {
                node = new TypeDependencyNode(type);
                this.typeNodes.Add(type.FullName, node);
            }

            return node;
        }

        /// <summary>
        /// Gets the node of the top-level type that a reference names, through element types and
        /// declaring types; a type of an optimizable assembly that has no node yet gets one.
        /// </summary>
        /// <param name="type">The type reference.</param>
        /// <returns>The node, or null where no optimizable assembly holds the type.</returns>
        public TypeDependencyNode Get(TypeReference type)
        {
            while (type is TypeSpecification)
            {
                type = ((TypeSpecification)type).ElementType;
            }

            if (type is GenericParameter)
            {
                return null;
            }

            while (type.DeclaringType != null)
            {
                type = type.DeclaringType;
            }

            TypeDependencyNode node;
            if (this.typeNodes.TryGetValue(type.FullName, out node))
            {
                return node;
            }

            var definition = this.OptimizableAssemblies
                .SelectMany(a => a.Modules)
                .Select(m => m.GetType(type.FullName))
                .FirstOrDefault(t => t != null);
            return definition == null ? null : this.Create(definition);
        }

        /// <summary>
        /// Adds a node to the graph.
        /// </summary>
        /// <param name="node">The node.</param>
        public void Add(DependencyNode node)
        {
            this.nodes.Add(node);
        }

        /// <summary>
        /// Gets the markup nodes whose x:Key is <paramref name="key"/>, whatever their resource.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The nodes with that key.</returns>
        public IEnumerable<XamlDependencyNode> GetByKey(string key)
        {
            return this.XamlDependencyNodes.Where(n => n.Key == key);
        }
    }
}
