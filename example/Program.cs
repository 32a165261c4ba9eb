/*
 * Reads every assembly named on the command line with a resolver that searches their folders, then
 * runs TypesAnalyzer on each one. For each assembly it prints the referenced types and the
 * reflection sources, and adds its dependencies to one DependencyAnalysisContext that all the
 * assemblies share. Next it gives every embedded .xaml resource a XamlAnalyzer, which prints the
 * types it names and creates its nodes in the same context. A second pass links the markup nodes.
 * Finally it prints each graph node with its dependencies, followed by the reflection sources that
 * the context collected. Progress reports are gathered into per-operation lists and printed after
 * each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using Mono.Cecil;

namespace Analysis.Example
{
    /// <summary>
    /// Example program: analyzes the assemblies named on the command line, with the markup they
    /// carry as embedded .xaml resources, and prints their references and dependency graph.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs every analysis on the given assemblies.
        /// </summary>
        /// <param name="args">The paths of the optimizable assemblies.</param>
        /// <returns>0 on success, 1 without arguments.</returns>
        public static int Main(string[] args)
        {
            // Without arguments the usage goes to standard error and the exit code is 1, before
            // any assembly is read.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- A.dll [B.dll ...]");
                return 1;
            }

            // The resolver searches the assemblies' folders, so that a type of one can be resolved
            // from another, as the type converter lookup does.
            var resolver = new DefaultAssemblyResolver();
            foreach (var path in args)
            {
                // GetFullPath comes first because Path.GetDirectoryName("A.dll") returns an empty
                // string, while the full path yields the current directory.
                resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            }

            var parameters = new ReaderParameters { AssemblyResolver = resolver };
            // ToList reads each assembly once, so the context, the markup analyzers and the final
            // printing all see the same definitions; a missing file throws here, before anything
            // is printed.
            var assemblies = args.Select(path => AssemblyDefinition.ReadAssembly(path, parameters)).ToList();
            // One shared context means that a type used from another assembly resolves to the same
            // node its own assembly gets.
            var context = new DependencyAnalysisContext(assemblies);

            foreach (var assembly in assemblies)
            {
                var values = new List<int>();
                var analyzer = new TypesAnalyzer(assembly, Progress(values));
                // GetReferencedTypes fills this list, and it is printed only after the loop below
                // has gone through every reference.
                var sources = new List<MethodDefinition>();
                Console.WriteLine("References of " + assembly.Name.Name + ":");
                foreach (var type in analyzer.GetReferencedTypes(sources))
                {
                    Console.WriteLine("  " + type.FullName);
                }

                Console.WriteLine("Reflection sources of " + assembly.Name.Name + ":");
                foreach (var method in sources)
                {
                    Console.WriteLine("  " + method.FullName);
                }

                // PrintProgress also empties the list, so the dependency step that follows reports
                // on a fresh list through the same helper.
                PrintProgress("references of " + assembly.Name.Name, values);
                analyzer.AnalyzeDependencies(context);
                PrintProgress("dependencies of " + assembly.Name.Name, values);
            }

            var xamlAnalyzers = new List<(XamlAnalyzer Analyzer, string Name, List<int> Values)>();
            foreach (var assembly in assemblies)
            {
                // Only embedded resources are read, and EndsWith is case-sensitive, so a resource
                // named Page.XAML is skipped.
                foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith(".xaml")))
                {
                    var values = new List<int>();
                    var analyzer = new XamlAnalyzer(XElement.Load(resource.GetResourceStream()), assembly, resource.Name, assemblies, Progress(values));
                    Console.WriteLine("Types named by " + resource.Name + ":");
                    foreach (var type in analyzer.GetReferencedTypes())
                    {
                        Console.WriteLine("  " + type.FullName);
                    }

                    // Values from GetReferencedTypes and CreateNodes stay in this list and are
                    // printed together with the link progress in the second pass.
                    analyzer.CreateNodes(context);
                    xamlAnalyzers.Add((analyzer, resource.Name, values));
                }
            }

            // Keys are looked up across resources, so links are made only once every resource has its nodes.
            foreach (var xaml in xamlAnalyzers)
            {
                xaml.Analyzer.AddChildNodes(context);
                PrintProgress("markup links of " + xaml.Name, xaml.Values);
            }

            Console.WriteLine("Graph:");
            // MainModule.Types holds only top-level types; the namespace filter drops
            // namespace-less ones such as Cecil's <Module> type, and Get creates a node for any
            // type that has none yet.
            var typeNodes = assemblies.SelectMany(a => a.MainModule.Types).Where(t => !string.IsNullOrEmpty(t.Namespace)).Select(t => context.Get(t));
            // The Cast lets the type nodes and the markup nodes be concatenated as one
            // DependencyNode sequence.
            foreach (var node in typeNodes.Cast<DependencyNode>().Concat(context.XamlDependencyNodes))
            {
                Console.WriteLine("  " + node);
                foreach (var dependency in node.Dependencies)
                {
                    Console.WriteLine("    -> " + dependency);
                }
            }

            Console.WriteLine("Reflection sources in the graph:");
            // The context's sources were filled while the dependencies were analyzed, not by the
            // printing loops above.
            foreach (var method in context.ReflectionSources)
            {
                Console.WriteLine("  " + method.FullName);
            }

            return 0;
        }

        /// <summary>
        /// The default helper has a share of 100, so the recorded values are the unscaled reports.
        /// </summary>
        private static ProgressHelper Progress(List<int> values)
        {
            var progress = new ProgressHelper();
            progress.ProgressChanged += (sender, args) => values.Add(args.ProgressPercentage);
            return progress;
        }

        /// <summary>
        /// Prints the values separated by spaces, then clears the list so the next operation starts
        /// empty.
        /// </summary>
        private static void PrintProgress(string operation, List<int> values)
        {
            Console.WriteLine("Progress of " + operation + ": " + string.Join(" ", values));
            values.Clear();
        }
    }
}
