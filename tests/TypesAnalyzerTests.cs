/*
 * Tests TypesAnalyzer and DependencyAnalysisContext against the fixture types compiled into this
 * test assembly. Both that assembly and the library assembly are read once and shared across
 * tests, and each test builds a fresh context that holds both, so links can cross assemblies.
 * Record captures every reported progress value so the tests can assert that progress runs from 0
 * to 100. XamlAnalyzerTests imports these helpers statically.
 */
using System.Collections.Generic;
using System.Linq;
using Analysis.Tests.Fixtures;
using C1.Silverlight.XapOptimizer.Analysis;
using Mono.Cecil;
using Xunit;

namespace Analysis.Tests
{
    public class TypesAnalyzerTests
    {
        /// <summary>
        /// The running test assembly holds the fixtures, so reading its file back gives Cecil
        /// definitions of them.
        /// </summary>
        internal static readonly AssemblyDefinition TestAssembly = AssemblyDefinition.ReadAssembly(typeof(Widget).Assembly.Location);

        /// <summary>
        /// The library assembly also holds ProgressHelper, Widget's base type.
        /// </summary>
        internal static readonly AssemblyDefinition LibraryAssembly = AssemblyDefinition.ReadAssembly(typeof(TypesAnalyzer).Assembly.Location);

        /// <summary>
        /// Assert.Equal compares these names in order, so the nested Worker's method is expected
        /// last.
        /// </summary>
        private static readonly string[] ReflectionSourceNames = { "ByActivator", "ByAssembly", "ByConstructor", "ByInvokeMember", "ByNestedType" };

        /// <summary>
        /// A fresh context per test keeps nodes and reflection sources from leaking between tests.
        /// </summary>
        internal static DependencyAnalysisContext NewContext()
        {
            return new DependencyAnalysisContext(new[] { TestAssembly, LibraryAssembly });
        }

        internal static TypeDefinition Fixture(string name)
        {
            return TestAssembly.MainModule.GetType("Analysis.Tests.Fixtures." + name);
        }

        /// <summary>
        /// Subscribe before running the analysis, or its early reports are lost.
        /// </summary>
        internal static List<int> Record(ProgressHelper progress)
        {
            var values = new List<int>();
            progress.ProgressChanged += (sender, args) => values.Add(args.ProgressPercentage);
            return values;
        }

        /// <summary>
        /// Comparing the values with their sorted copy checks that they never decrease.
        /// </summary>
        internal static void AssertRunsFrom0To100(List<int> values)
        {
            Assert.Equal(0, values.First());
            Assert.Equal(100, values.Last());
            Assert.Equal(values.OrderBy(v => v), values);
        }

        [Fact]
        public void GetReferencedTypesYieldsReferencesAndCollectsReflectionSources()
        {
            var progress = new ProgressHelper();
            var values = Record(progress);
            var sources = new List<MethodDefinition>();

            var references = new TypesAnalyzer(TestAssembly, progress).GetReferencedTypes(sources).Select(t => t.FullName).ToList();

            Assert.Contains("System.Activator", references);
            Assert.Contains("Xunit.FactAttribute", references);
            // Plain is not in the expected list, so creating an object with new does not count as
            // a reflection source.
            Assert.Equal(ReflectionSourceNames, sources.Select(m => m.Name));
            AssertRunsFrom0To100(values);
        }

        [Fact]
        public void AnalyzeDependenciesLinksEachTopLevelTypeToWhatItUses()
        {
            var context = NewContext();
            var progress = new ProgressHelper();
            var values = Record(progress);

            new TypesAnalyzer(TestAssembly, progress).AnalyzeDependencies(context);

            var widget = context.Get(Fixture("Widget"));
            var names = widget.Dependencies.Select(n => n.ToString()).ToList();
            // Comparing the names with their distinct copy checks that no dependency is linked
            // twice.
            Assert.Equal(names.Distinct(), names);
            foreach (var name in new[] { "IPlugin", "MarkerAttribute", "Gadget", "Tool", "Spare" })
            {
                Assert.Contains("Analysis.Tests.Fixtures." + name, names);
            }

            // The base type lives in the second optimizable assembly, analyzed after the link.
            var baseNode = widget.Dependencies.OfType<TypeDependencyNode>().Single(n => n.Type.Name == "ProgressHelper");
            // The base node must hold the library's own definition, not a reference from the test
            // assembly.
            Assert.Same(LibraryAssembly.MainModule, baseNode.Type.Module);
            new TypesAnalyzer(LibraryAssembly).AnalyzeDependencies(context);
            // Analyzing the library later must reuse the node that the earlier link created, which
            // Contains checks by identity.
            Assert.Contains(baseNode, context.Get(LibraryAssembly.MainModule.GetType(typeof(TypesAnalyzer).FullName)).Dependencies);

            Assert.Equal(ReflectionSourceNames, context.ReflectionSources.Select(m => m.Name));
            AssertRunsFrom0To100(values);
        }

        [Fact]
        public void TypeConvertersAreFoundByTypeAndByName()
        {
            var context = NewContext();

            // The constructor without a helper is used here, since progress is not checked.
            new TypesAnalyzer(TestAssembly).AnalyzeDependencies(context);

            var names = context.Get(Fixture("Widget")).Dependencies.Select(n => n.ToString()).ToList();
            Assert.Contains("Analysis.Tests.Fixtures.GaugeConverter", names);
            Assert.Contains("Analysis.Tests.Fixtures.NamedConverter", names);
            Assert.Contains("Analysis.Tests.Fixtures.ShortConverter", names);
        }

        [Fact]
        public void GetFindsTheTopLevelTypeThroughElementAndDeclaringTypes()
        {
            var context = NewContext();
            var widget = Fixture("Widget");
            var box = Fixture("Box`1");
            var boxOfWidget = new GenericInstanceType(box);
            boxOfWidget.GenericArguments.Add(widget);

            // An array type is unwrapped to its element type, Widget.
            var node = context.Get(new ArrayType(widget));

            Assert.Same(widget, node.Type);
            // Single holds because Widget declares one nested type, Part, and Part maps to
            // Widget's node.
            Assert.Same(node, context.Get(widget.NestedTypes.Single()));
            Assert.Same(box, context.Get(boxOfWidget).Type);
            Assert.Null(context.Get(box.GenericParameters[0]));
            // String belongs to neither optimizable assembly, so Get returns null.
            Assert.Null(context.Get(TestAssembly.MainModule.TypeSystem.String));
        }
    }
}
