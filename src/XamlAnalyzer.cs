/*
 * Maps the elements and attributes of one XAML resource to Cecil type definitions and turns them
 * into dependency links. The constructor builds a table from XML namespace URIs to CLR namespaces
 * by reading the XmlnsDefinitionAttribute entries of the given assemblies. FindType uses that
 * table whenever a name's namespace is not a clr-namespace string. GetReferencedTypes walks the
 * whole tree and lazily yields the x:Class type, element types, prefixed attribute values and
 * attached-property owners. CreateNodes adds one node per top-level child of the root.
 * AddChildNodes later finds those nodes in the context by assembly and resource name, so
 * CreateNodes must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using System.Text.RegularExpressions;
using System.Reflection;

namespace C1.Silverlight.XapOptimizer.Analysis
{
    public class XamlAnalyzer
    {
        private XElement xaml;
        private AssemblyDefinition assembly;
        private string resourceName;
        private ProgressHelper progress;
        private IEnumerable<AssemblyDefinition> assemblies;
        /// <summary>
        /// One CLR namespace and the assembly that maps it to an XML namespace URI.
        /// </summary>
        public struct Item
        {
            public AssemblyDefinition Assembly;
            public string ClrNamespace;
        }

        /// <summary>
        /// A URI mapped by several attributes, possibly in different assemblies, collects all of
        /// its items in reading order, and FindType tries them in that order.
        /// </summary>
        private Dictionary<string, List<Item>> UriNamespacesDictionary = new Dictionary<string, List<Item>>();
        
        public XamlAnalyzer(XElement xaml, AssemblyDefinition assembly, string resourceName, IEnumerable<AssemblyDefinition> assemblies, ProgressHelper progress)
        {
            this.xaml = xaml;
            this.assembly = assembly;
            this.resourceName = resourceName;
            this.assemblies = assemblies;
            this.progress = progress;

            foreach (AssemblyDefinition a in assemblies)
            {
                for (int i = 0; i < a.CustomAttributes.Count; i++)
                {
                    CustomAttribute customAttribute = a.CustomAttributes[i];
                    if (customAttribute.Constructor.DeclaringType.FullName != "System.Windows.Markup.XmlnsDefinitionAttribute") continue;
                    // The first constructor argument is the XML namespace URI and the second is
                    // the CLR namespace it maps to.
                    string xmlns = (string)customAttribute.ConstructorArguments[0].Value;
                    var item = new Item {ClrNamespace = (string)customAttribute.ConstructorArguments[1].Value, Assembly = a};
                    List<Item> list;
                    if (!UriNamespacesDictionary.TryGetValue(xmlns, out list))
                    {
                        list = new List<Item>();
                        UriNamespacesDictionary[xmlns] = list;
                    }
                    list.Add(item);
                }
            }
        }

        /// <summary>
        /// Matches "clr-namespace:Ns" with an optional ";assembly=Name". For example,
        /// "clr-namespace:My.Controls;assembly=MyLib" gives namespace "My.Controls" and assembly
        /// "MyLib". Only word characters and dots are captured in either group.
        /// </summary>
        private static Regex clrNamespaceRegex = new Regex(@"clr-namespace\s*:\s*(?<namespace>[\w\.]+)\s*(;\s*assembly\s*=\s*(?<assembly>[\w\.]+)\s*)?");
        /// <summary>
        /// Returns null whenever the name cannot be resolved to a type in a known assembly.
        /// </summary>
        public TypeDefinition FindType(XName name)
        {
            Match match = clrNamespaceRegex.Match(name.NamespaceName);
            if (match.Success)
            {
                AssemblyDefinition assemblyDefinition;
                Group assemblyName = match.Groups["assembly"];
                if (assemblyName.Success)
                {
                    // The assembly is looked up by simple name among the supplied assemblies. If
                    // no assembly matches, the lookup stops with null rather than falling back to
                    // the owning assembly.
                    assemblyDefinition = assemblies.Where(x => x.Name.Name == assemblyName.Value).FirstOrDefault();
                    if (assemblyDefinition == null) return null;
                }
                else
                {
                    // With no assembly part, the namespace refers to the assembly that owns this
                    // XAML.
                    assemblyDefinition = assembly;
                }
                // The full type name is the namespace, a dot and the local name, so "My.Controls"
                // plus "Gauge" gives "My.Controls.Gauge".
                return assemblyDefinition.MainModule.GetType(match.Groups["namespace"].Value + "." + name.LocalName);
            }
            List<Item> list;
            if (!UriNamespacesDictionary.TryGetValue(name.NamespaceName, out list)) return null;
            // The first mapped assembly whose main module defines the type wins.
            foreach (Item item in list)
            {
                TypeDefinition type = item.Assembly.MainModule.GetType(item.ClrNamespace + "." + name.LocalName);
                if(type != null) return type;
            }
            return null;
        }

        public IEnumerable<TypeReference> GetReferencedTypes()
        {
            // x:Class names the code-behind class, which is looked up only in the owning assembly.
            XName classAttributeName = XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Class";
            XAttribute classAttribute = xaml.Attribute(classAttributeName);
            if (classAttribute != null)
            {
                TypeDefinition classType = assembly.MainModule.GetType(classAttribute.Value);
                if (classType != null) yield return classType;
            }
            foreach (XElement element in xaml.DescendantsAndSelf())
            {
                TypeDefinition type = FindType(element.Name);
                if (type != null)
                    yield return type;
                foreach (XAttribute attb in element.Attributes())
                {
                    // One attribute can yield both a value type and an attached-property owner,
                    // and duplicates across the tree are not removed.
                    var attbType = GetReferencedTypeIdentifierFromAttribute(attb);
                    if(attbType != null)
                        yield return attbType;
                    var attachedType = GetReferencedAttachedPropertyType(attb);
                    if (attachedType != null)
                        yield return attachedType;
                }
            }
        }

        public TypeDefinition GetReferencedTypeIdentifierFromAttribute(XAttribute attribute)
        {
            var value = attribute.Value;
            if (string.IsNullOrEmpty(value))
                return null;
            // Takes only the first "prefix:Name" found in the value. For example, "local:Gauge"
            // gives prefix "local" and name "Gauge".
            var match = Regex.Match(value,@"(?<prefix>[a-zA-Z0-9]+):(?<value>[a-zA-Z0-9_\-\.]+)");
            if (!match.Success) 
                return null;
            // The prefix is resolved against the declarations in scope for the owning element, and
            // an undeclared prefix gives null.
            var ns = attribute.Parent.GetNamespaceOfPrefix(match.Groups["prefix"].Value);
            if (ns == null) return null;
            return FindType(ns + match.Groups["value"].Value);
        }

        /// <summary>
        /// A Setter's Property value is checked first. Otherwise an attribute named
        /// "Owner.Property" gives Owner, and index &lt; 1 rejects names with no dot or with a
        /// leading dot.
        /// </summary>
        public TypeDefinition GetReferencedAttachedPropertyType(XAttribute attribute)
        {
            var setterType = GetSetterReferencedAttachedPropertyType(attribute);
            if (setterType != null) 
                return setterType;
            string name = attribute.Name.LocalName;
            int index = name.IndexOf('.');
            if (index < 1) 
                return null;
            string prefix = name.Substring(0, index);
            // The owner is resolved in the attribute's own namespace, not the element's.
            return FindType(attribute.Name.Namespace + prefix);
        }

        public TypeDefinition GetSetterReferencedAttachedPropertyType(XAttribute attribute)
        {
            if (attribute == null) 
                return null;
            // Both the element name "Setter" and the attribute name "Property" are compared
            // without regard to case.
            if (attribute.Parent.Name.LocalName.ToLower() != "setter") 
                return null;
            if (attribute.Name.LocalName.ToLower() != "property")
                return null;
            if (string.IsNullOrEmpty(attribute.Value)) 
                return null;
            // Property="local:Gauge.Value" splits into "local" and "Gauge.Value", and the owner is
            // the part before the first dot, "Gauge". A value with no prefix has one part and
            // gives null.
            string[] values = attribute.Value.Split(':');
            if (values.Length == 2)
            {
                var ns = attribute.Parent.GetNamespaceOfPrefix(values[0]);
                if (ns == null) 
                    return null;
                return FindType(ns + values[1].Substring(0, values[1].IndexOf('.')));
            }
            return null;
        }

        /// <summary>
        /// Handles property-element names such as "Grid.Row", whose owner before the dot is
        /// resolved in the element's namespace.
        /// </summary>
        public TypeDefinition GetReferencedAttachedPropertyType(XElement element)
        {
            string name = element.Name.LocalName;
            int index = name.IndexOf('.');
            if (index < 1) return null;
            string prefix = name.Substring(0, index);
            return FindType(element.Name.Namespace + prefix);
        }

        /// <summary>
        /// Only direct children of the root become nodes, for example each entry of a resource
        /// dictionary. Each node reads its own key and target type.
        /// </summary>
        public void CreateNodes(DependencyAnalysisContext context)
        {
            foreach (XElement element in xaml.Elements())
            {
                XamlDependencyNode rootNode = new XamlDependencyNode(this, element, assembly, resourceName);
                context.Add(rootNode);
            }
        }

        public void AddChildNodes(DependencyAnalysisContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Progress jumps to 25 at once, and the remaining 75 points come from the per-node
            // progress below.
            progress.ReportProgress(0);
            progress.ReportProgress(25);

            var childProgress = new ProgressHelper(75);
            // Child percentages are shifted by 25, so a child at 100 reports 125.
            childProgress.ProgressChanged += (sender, args) => progress.ReportProgress(25 + args.ProgressPercentage);
            int i = 1;
            // Counts the same top-level elements that CreateNodes turned into nodes. With 4
            // elements, the third node reports 100*3/4 = 75.
            int elementCount = xaml.Elements().ToList().Count;

            // Selecting by assembly and resource name keeps only the nodes created from this
            // resource.
            var rootNodes = context.XamlDependencyNodes
                .Where(x => x.Assembly == assembly)
                .Where(x => x.ResourceName == resourceName);

            foreach (XamlDependencyNode rootNode in rootNodes)
            {
                XElement rootElement = rootNode.Element;
                // An implicit style, which has no key but has a TargetType, is linked in the
                // reverse direction from the other links: from the target type's node to this
                // node.
                if (rootNode.Key == null && rootNode.TargetType != null)
                    DependencyNode.Link(context.Get(rootNode.TargetType), rootNode);

                foreach (XElement element in rootElement.DescendantsAndSelf())
                {
                    TypeDefinition type = FindType(element.Name);
                    if (type != null)
                        DependencyNode.Link(rootNode, context.Get(type));

                    foreach (XAttribute attribute in element.Attributes())
                    {
                        // Captures the key after StaticResource up to whitespace or a brace, so
                        // "{StaticResource AccentBrush}" gives "AccentBrush". Every occurrence in
                        // the value is matched.
                        const string pattern = @"{\s*StaticResource\s+([^}\s]*)";
                        foreach (Match match in Regex.Matches(attribute.Value, pattern))
                        {
                            // Every node sharing that key is linked, whichever resource it came
                            // from.
                            foreach (XamlDependencyNode resourceNode in context.GetByKey(match.Groups[1].Value))
                            {
                                DependencyNode.Link(rootNode, resourceNode);
                            }
                        }
                    }

                    // Because every descendant is visited, attached properties at all levels of
                    // this root element get linked to the root node.
                    AnalyzeAttachedPropertiesDependencies(context, rootNode, element);
                }
                // Integer arithmetic, so the percentage is rounded down.
                childProgress.ReportProgress(100 * i++ / elementCount);
            }
            progress.ReportProgress(100);
        }

        private void AnalyzeAttachedPropertiesDependencies(DependencyAnalysisContext context, DependencyNode currentNode, XElement currentElement)
        {
            // Analyze attributes for attached properties
            foreach (XAttribute attribute in currentElement.Attributes())
            {
                TypeDefinition type = GetReferencedAttachedPropertyType(attribute);
                if (type != null)
                    DependencyNode.Link(currentNode, context.Get(type));
            }

            // Analyze child elements for attached properties
            foreach (XElement childElement in currentElement.Elements())
            {
                TypeDefinition type = GetReferencedAttachedPropertyType(childElement);
                if (type != null)
                    DependencyNode.Link(currentNode, context.Get(type));
            }
        }
    }
}
