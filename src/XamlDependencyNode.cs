/*
 * Represents one top-level XAML element as a dependency node. It keeps the element's x:Key, its
 * TargetType, and the assembly and resource it came from, so the analyzer can match it by key,
 * implicit-style target and origin. TargetType is resolved only when its value has the form
 * prefix:Name with a declared prefix; otherwise only the raw string is kept.
 */
using System;
using System.Xml.Linq;
using Mono.Cecil;

namespace C1.Silverlight.XapOptimizer.Analysis
{
    public class XamlDependencyNode : DependencyNode
    {
        public string Key { get; private set; }

        public TypeDefinition TargetType { get; private set; }

        public string TargetTypeString { get; private set; }

        public AssemblyDefinition Assembly { get; private set; }

        public string ResourceName { get; private set; }

        public XElement Element { get; private set; }

        public XamlDependencyNode(XamlAnalyzer analyzer, XElement element, AssemblyDefinition assembly, string resourceName)
        {
            XAttribute key = element.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml"));
            if (key != null)
                Key = key.Value;
            // Only an unqualified TargetType attribute is read. A value with no prefix, such as
            // "Button", splits into one part and stays unresolved.
            XAttribute targetType = element.Attribute(XName.Get("TargetType", String.Empty));
            if (targetType != null)
            {
                TargetTypeString = targetType.Value;
                string[] values = targetType.Value.Split(':');
                if (values.Length == 2)
                {
                    XNamespace ns = element.GetNamespaceOfPrefix(values[0]);
                    if (ns != null)
                    {
                        TargetType = analyzer.FindType(ns + values[1]);
                    }
                }
            }
            this.Assembly = assembly;
            this.ResourceName = resourceName;
            this.Element = element;
        }

        public override string ToString()
        {
            // Produces output such as "<Style Key='Accent' TargetType='local:Gauge'/>", with the
            // key left blank when it is null.
            return string.Format("<{0} Key='{1}' TargetType='{2}'/>", Element.Name.LocalName, this.Key, this.TargetTypeString);
        }

        public static bool operator ==(XamlDependencyNode node1, XamlDependencyNode node2)
        {
            // Object.Equals treats two nulls as equal and a null against a node as unequal.
            // Otherwise the result comes from node1's Equals.
            return Object.Equals(node1, node2);
        }

        public static bool operator !=(XamlDependencyNode node1, XamlDependencyNode node2)
        {
            return !Object.Equals(node1, node2);
        }
    }
}
