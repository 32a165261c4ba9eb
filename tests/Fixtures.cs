// Small compiled types that the tests read back with Mono.Cecil.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using C1.Silverlight.XapOptimizer.Analysis;

[assembly: System.Windows.Markup.XmlnsDefinition("urn:analysis-fixtures", "Analysis.Tests.Fixtures")]

namespace System.Windows.Markup
{
    /// <summary>
    /// The fixture's own attribute of the name that XamlAnalyzer matches.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XmlnsDefinitionAttribute : Attribute
    {
        /// <summary>
        /// The constructor stores nothing: the tests rely only on the attribute's name and its
        /// arguments in assembly metadata, which map the URI above to the fixtures namespace.
        /// </summary>
        public XmlnsDefinitionAttribute(string xmlNamespace, string clrNamespace)
        {
        }
    }
}

namespace Analysis.Tests.Fixtures
{
    public interface IPlugin
    {
    }

    public class MarkerAttribute : Attribute
    {
    }

    public class Gadget
    {
    }

    public class Tool
    {
    }

    public class Spare
    {
    }

    /// <summary>
    /// Appears only as the owner of attached properties in the markup tests.
    /// </summary>
    public class Holder
    {
    }

    /// <summary>
    /// A generic definition whose instances and whose type parameter T are resolved in the Get
    /// test.
    /// </summary>
    public class Box<T>
    {
    }

    public class GaugeConverter : TypeConverter
    {
    }

    public class NamedConverter : TypeConverter
    {
    }

    public class ShortConverter : TypeConverter
    {
    }

    /// <summary>
    /// Names its converter by type, unlike Dial and Widget.Label, which name theirs by string.
    /// </summary>
    [TypeConverter(typeof(GaugeConverter))]
    public class Gauge
    {
    }

    /// <summary>
    /// The string holds no namespace, yet the tests expect ShortConverter to be found from it.
    /// </summary>
    [TypeConverter("ShortConverter")]
    public class Dial
    {
    }

    /// <summary>
    /// Its base type lives in the library assembly, so a link from Widget crosses assemblies.
    /// </summary>
    [Marker]
    public class Widget : ProgressHelper, IPlugin
    {
        public List<Gadget> Gadgets;

        public Gauge Level { get; set; }

        public Dial Knob { get; set; }

        [TypeConverter("Analysis.Tests.Fixtures.NamedConverter")]
        public string Label { get; set; }

        /// <summary>
        /// Creating Tool here is what makes Tool a dependency of Widget.
        /// </summary>
        public object Build()
        {
            return new Tool();
        }

        /// <summary>
        /// The tests expect Part's use of Spare to be charged to Widget, its top-level type.
        /// </summary>
        public class Part
        {
            public Spare Spare;
        }
    }

    /// <summary>
    /// Each By* method creates an object through a different reflection call, and the tests expect
    /// all of them among the reflection sources.
    /// </summary>
    public class Factory
    {
        public object ByActivator(Type type)
        {
            return Activator.CreateInstance(type);
        }

        public object ByAssembly(Assembly assembly)
        {
            return assembly.CreateInstance("Analysis.Tests.Fixtures.Tool");
        }

        public object ByConstructor(ConstructorInfo constructor)
        {
            return constructor.Invoke(null);
        }

        public object ByInvokeMember(Type type)
        {
            return type.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);
        }

        /// <summary>
        /// Creates its object with new, and it is expected to be absent from the reflection
        /// sources.
        /// </summary>
        public object Plain()
        {
            return new Tool();
        }

        /// <summary>
        /// A nested type, whose method is expected last in the reflection sources.
        /// </summary>
        public class Worker
        {
            public object ByNestedType(Type type)
            {
                return Activator.CreateInstance(type);
            }
        }
    }
}
