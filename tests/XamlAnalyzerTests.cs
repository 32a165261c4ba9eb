/*
 * Tests XamlAnalyzer on inline markup resolved against the fixture and library assemblies. The
 * first test checks which fixture types markup can name. The second builds two resources in one
 * context, creating nodes for both before linking either, and checks the links and the progress
 * values.
 */
using System.Linq;
using System.Xml.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using Xunit;
using static Analysis.Tests.TypesAnalyzerTests;

namespace Analysis.Tests
{
    public class XamlAnalyzerTests
    {
        /// <summary>
        /// The default and x namespaces are shared by every snippet; the trailing space lets more
        /// attributes follow.
        /// </summary>
        private const string Namespaces = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' ";

        /// <summary>
        /// A default helper with a share of 100 is used when the test gives none.
        /// </summary>
        private static XamlAnalyzer Analyzer(string xaml, string resourceName, ProgressHelper progress = null)
        {
            return new XamlAnalyzer(XElement.Parse(xaml), TestAssembly, resourceName, new[] { TestAssembly, LibraryAssembly }, progress ?? new ProgressHelper());
        }

        [Fact]
        public void GetReferencedTypesResolvesClrNamespacesAndMappedUris()
        {
            // Types are named through a clr-namespace with and without an assembly, through the
            // URI mapped by XmlnsDefinition, and also by x:Class, an attribute value, an attached
            // property and a Setter property.
            var analyzer = Analyzer(
                "<Window x:Class='Analysis.Tests.Fixtures.Widget' " + Namespaces +
                "xmlns:f='clr-namespace:Analysis.Tests.Fixtures;assembly=Analysis.Tests' xmlns:l='clr-namespace:Analysis.Tests.Fixtures' xmlns:u='urn:analysis-fixtures'>" +
                "<u:Gadget Tag='f:Tool' l:Holder.Tag='1'/><Style><Setter Property='u:Spare.Size'/></Style></Window>",
                "window.xaml");

            // Distinct is needed because a type can be named more than once.
            var names = analyzer.GetReferencedTypes().Select(t => t.Name).Distinct().OrderBy(n => n);

            // Window, Style and Setter are absent because neither assembly defines them.
            Assert.Equal(new[] { "Gadget", "Holder", "Spare", "Tool", "Widget" }, names);
            // A clr-namespace whose assembly is not among the given ones resolves to null.
            Assert.Null(analyzer.FindType(XName.Get("Widget", "clr-namespace:Analysis.Tests.Fixtures;assembly=Missing")));
        }

        [Fact]
        public void AddChildNodesLinksTypesKeysAcrossResourcesAndImplicitStyles()
        {
            var context = NewContext();
            var progress = new ProgressHelper();
            var values = Record(progress);
            var styles = Analyzer(
                "<ResourceDictionary " + Namespaces + "xmlns:f='clr-namespace:Analysis.Tests.Fixtures'>" +
                "<Style TargetType='f:Widget'/><Border x:Key='Frame' Background='{StaticResource Brush1}' f:Holder.Tag='1'><f:Gadget/></Border></ResourceDictionary>",
                "styles.xaml",
                progress);
            var brushes = Analyzer("<ResourceDictionary " + Namespaces + "><SolidColorBrush x:Key='Brush1'/></ResourceDictionary>", "brushes.xaml");

            // Both resources get nodes before either is linked, so Brush1 exists when styles.xaml
            // looks it up by key.
            styles.CreateNodes(context);
            brushes.CreateNodes(context);
            styles.AddChildNodes(context);
            brushes.AddChildNodes(context);

            // Single checks that the implicit Style is the only node without a key.
            var style = context.XamlDependencyNodes.Single(n => n.Key == null);
            var frame = context.GetByKey("Frame").Single();
            Assert.Contains(style, context.Get(Fixture("Widget")).Dependencies);
            // The expected order is the static resource first, then the attached property owner,
            // then the child element.
            Assert.Equal(
                new DependencyNode[] { context.GetByKey("Brush1").Single(), context.Get(Fixture("Holder")), context.Get(Fixture("Gadget")) },
                frame.Dependencies);
            // These values come from the styles analyzer alone, across CreateNodes and
            // AddChildNodes, and 100 is reported twice.
            Assert.Equal(new[] { 0, 25, 62, 100, 100 }, values);
        }
    }
}
