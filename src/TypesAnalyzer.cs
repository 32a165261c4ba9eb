/*
 * Walks the main module of a Cecil assembly to find which types each top-level type depends on,
 * and feeds the results into a dependency graph held by a DependencyAnalysisContext. It also
 * collects methods that create objects through reflection. AnalyzeDependencies first creates a
 * node for every top-level type that has a namespace. It then gathers each such type's referenced
 * types and links its node to them and to their generic arguments. The lazy GetReferencedTypes
 * overload yields the module's type references and scans types for reflection calls only after the
 * caller has enumerated all of them. Both public methods report progress through the same
 * ProgressHelper, split into weighted sub-ranges.
 */
namespace C1.Silverlight.XapOptimizer.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Mono.Cecil;
    using Mono.Cecil.Cil;

    /// <summary>
    /// Provides API to analyze types of the assembly.
    /// </summary>
    public class TypesAnalyzer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TypesAnalyzer"/> class.
        /// </summary>
        /// <param name="assembly">
        /// The assembly.
        /// </param>
        public TypesAnalyzer(AssemblyDefinition assembly)
            : this(assembly, new ProgressHelper())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypesAnalyzer"/> class.
        /// </summary>
        /// <param name="assembly">
        /// The assembly.
        /// </param>
        /// <param name="progress">
        /// The progress.
        /// </param>
        public TypesAnalyzer(AssemblyDefinition assembly, ProgressHelper progress)
        {
            // The one-argument constructor passes a new ProgressHelper here, so progress is always
            // reported to some helper, even if no one listens to it.
            this.Assembly = assembly;
            this.progress = progress;
        }

        /// <summary>
        /// Gets the assembly.
        /// </summary>
        public AssemblyDefinition Assembly { get; private set; }

        /// <summary>
        /// Gets the collection of type refernecs directly referenced by the assembly.
        /// Some type references may refer to types missing in the assembly.
        /// </summary>
        /// <returns>Enumerable with referenced types.</returns>
        public IEnumerable<TypeReference> GetReferencedTypes(ICollection<MethodDefinition> reflectionSources)
        {
            // This is an iterator, so nothing here runs until the caller starts enumerating. The
            // reflection scan in the second loop runs only if the caller enumerates to the end.
            this.progress.ReportProgress(0);

            var progress1 = new ProgressHelper(50);
            // The first phase forwards its percentages unchanged. The second phase adds 50, so the
            // outer reporter sees the two halves in sequence.
            progress1.ProgressChanged += (sender, args) => this.progress.ReportProgress(args.ProgressPercentage);

            var typeReferences = this.Assembly.MainModule.GetTypeReferences();

            // When there are no type references, the loop body never runs, so the division below
            // is never reached with a zero count.
            var count = typeReferences.Count();
            var icurr = 0;
            foreach (var refType in typeReferences)
            {
                yield return refType;
                // Integer percentage of the references yielded so far. For example, with 3
                // references it reports 33, 66 and 100.
                progress1.ReportProgress(100 * ++icurr / count);
            }

            var progress2 = new ProgressHelper(50);
            progress2.ProgressChanged += (sender, args) => this.progress.ReportProgress(50 + args.ProgressPercentage);

            for (var i = 0; i < this.Assembly.MainModule.Types.Count; i++)
            {
                var t = this.Assembly.MainModule.Types[i];

                // The same filter as in AnalyzeDependencies: nested types, types without an
                // assembly and types in the global namespace are skipped. Nested types are still
                // scanned through their outer type's recursion.
                if (IsNestedType(t) || t.Module.Assembly == null || string.IsNullOrEmpty(t.Namespace))
                {
                    continue;
                }

                GetReflectionSources(t, reflectionSources);

                // The divisor counts skipped types too, and skipped types report nothing. With 4
                // types where the last is skipped, this phase reports 25, 50 and 75. The final 100
                // comes from the line after the loop.
                progress2.ReportProgress(100 * (i + 1) / this.Assembly.MainModule.Types.Count);
            }

            this.progress.ReportProgress(100);
        }

        /// <summary>
        /// Returns true if the type is nested.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>True if the type is nested.</returns>
        public static bool IsNestedType(TypeDefinition type)
        {
            // True for every nested visibility Cecil distinguishes, so any nested type counts
            // regardless of its accessibility.
            return type.IsNestedAssembly || type.IsNestedFamily || type.IsNestedFamilyAndAssembly || type.IsNestedFamilyOrAssembly || type.IsNestedPrivate || type.IsNestedPublic;
        }

        /// <summary>
        /// Analyzes the assembly and creates dependency metadata required for type optimization.
        /// </summary>
        /// <param name="context">The context.</param>
        public void AnalyzeDependencies(DependencyAnalysisContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            this.progress.ReportProgress(0);

            // The list is materialised so that both passes below walk the same types and can use
            // types.Count for percentages.
            var types = this.Assembly.MainModule.Types
                        .Where(t => !IsNestedType(t) && t.Module.Assembly != null && !string.IsNullOrEmpty(t.Namespace))
                        .ToList();

            var progress1 = new ProgressHelper(25);
            progress1.ProgressChanged += (sender, args) => this.progress.ReportProgress(args.ProgressPercentage);
            var i1 = 1;
            // Creation pass: every candidate type gets its node before any linking starts, so
            // linking sees all candidates whatever their order in the module.
            foreach (var t in types)
            {
                context.Create(t);
                progress1.ReportProgress(100 * i1++ / types.Count);
            }

            var progress2 = new ProgressHelper(75);
            progress2.ProgressChanged += (sender, args) => this.progress.ReportProgress(25 + args.ProgressPercentage);

            var i2 = 1;
            foreach (var t in types)
            {
                var n = context.Get(t);
                var refTypes = new List<TypeReference>();
                // This call also adds the type's reflection-creating methods to
                // context.ReflectionSources. Because nested types are walked inside their outer
                // type, their references are attributed to the outer type's node. The list starts
                // with the type itself and may contain duplicates, so each entry is linked as
                // found.
                GetReferencedTypes(t, refTypes, context);
                foreach (var refType in refTypes)
                {
                    LinkTypeWithGenericArguments(context, n, refType);
                }

                progress2.ReportProgress(100 * i2++ / types.Count);
            }

            this.progress.ReportProgress(100);
        }

        /// <summary>
        /// Links the node to the referenced type and recurses into generic arguments to any depth.
        /// For example, a reference to Dictionary&lt;string, List&lt;int&gt;&gt; also links string,
        /// List&lt;int&gt; and int.
        /// </summary>
        private static void LinkTypeWithGenericArguments(DependencyAnalysisContext context, TypeDependencyNode dependencyNode, TypeReference refType)
        {
            DependencyNode.Link(dependencyNode, context.Get(refType));
            var genInst = refType as GenericInstanceType;
            if (genInst != null)
            {
                for (int j = 0; j < genInst.GenericArguments.Count; j++)
                {
                    LinkTypeWithGenericArguments(context, dependencyNode, genInst.GenericArguments[j]);
                }
            }
        }

        private static void GetReferencedTypes(TypeDefinition type, ICollection<TypeReference> refTypes, DependencyAnalysisContext context)
        {
            // Adds a type and only its first-level generic arguments. Deeper arguments are reached
            // later by LinkTypeWithGenericArguments.
            Action<TypeReference> AddWithGenerics = (type1 =>
            {
                refTypes.Add(type1);
                var genInst = type1 as GenericInstanceType;
                if (genInst != null)
                {
                    for (int j = 0; j < genInst.GenericArguments.Count; j++)
                    {
                        refTypes.Add(genInst.GenericArguments[j]);
                    }
                }
            });

            // Adding the type itself makes its node depend on itself.
            AddWithGenerics(type);

            for (var i = 0; i < type.Events.Count; i++)
            {
                var evt = type.Events[i];
                var typeRef = evt.EventType;
                refTypes.Add(typeRef);

                TypeDefinition typeDef;
                // Resolve can throw when the defining assembly cannot be found. Any failure is
                // treated like an unresolved type, and the attribute scan for this event is
                // skipped.
                try
                {
                    typeDef = typeRef.Resolve();
                }
                catch
                {
                    typeDef = null;
                }
                
                if (typeDef == null)
                {
                    continue;
                }

                // These are the attributes declared on the event type's definition, not on the
                // event member.
                for (var j = 0; j < typeDef.CustomAttributes.Count; j++)
                {
                    var attr = typeDef.CustomAttributes[j];
                    refTypes.Add(attr.Constructor.DeclaringType);
                }
            }

            for (var i = 0; i < type.Fields.Count; i++)
            {
                var fld = type.Fields[i];
                refTypes.Add(fld.FieldType);

                for (var j = 0; j < fld.CustomAttributes.Count; j++)
                {
                    var attr = fld.CustomAttributes[j];
                    refTypes.Add(attr.Constructor.DeclaringType);
                }

                AddWithGenerics(fld.FieldType);
            }

            for (var i = 0; i < type.Properties.Count; i++)
            {
                var prop = type.Properties[i];
                refTypes.Add(prop.PropertyType);
                
                for (var j = 0; j < prop.CustomAttributes.Count; j++)
                {
                    var attr = prop.CustomAttributes[j];
                    refTypes.Add(attr.Constructor.DeclaringType);
                }

                // The field and property types reach the list twice, once directly and once
                // through AddWithGenerics; duplicates are accepted.
                AddWithGenerics(prop.PropertyType);
                
                // add type converter attribute from property type:
                var convType1 = GetTypeConverterType(prop.PropertyType, context);
                if (convType1 != null)
                {
                    refTypes.Add(convType1);
                }

                // add type converter attribute from property:
                var convType2 = GetTypeConverterType(prop, context);
                if (convType2 != null)
                {
                    refTypes.Add(convType2);
                }
            }

            for (var i = 0; i < type.Methods.Count; i++)
            {
                var mth = type.Methods[i];
                GetReferencedTypes(mth, refTypes);
            }

            for (var i = 0; i < type.CustomAttributes.Count; i++)
            {
                var attr = type.CustomAttributes[i];
                refTypes.Add(attr.Constructor.DeclaringType);

                AddWithGenerics(attr.Constructor.DeclaringType);
            }

            for (var i = 0; i < type.Interfaces.Count; i++)
            {
                var ifc = type.Interfaces[i];
                refTypes.Add(ifc);

                AddWithGenerics(ifc);
            }

            if (type.BaseType != null)
            {
                refTypes.Add(type.BaseType);
                AddWithGenerics(type.BaseType);
            }

            // Methods that create objects through reflection are collected into the context during
            // the same walk. The outermost type collects those of its nested types too.
            if (type.DeclaringType == null)
            {
                GetReflectionSources(type, context.ReflectionSources);
            }

            for (var i = 0; i < type.NestedTypes.Count; i++)
            {
                var subType = type.NestedTypes[i];
                // Nested types share the same refTypes list, so their dependencies are merged into
                // the outermost type's list.
                GetReferencedTypes(subType, refTypes, context);
            }
        }

        private static void GetReferencedTypes(MethodDefinition mth, ICollection<TypeReference> refTypes)
        {
            refTypes.Add(mth.ReturnType);

            for (int i = 0; i < mth.Parameters.Count; i++)
            {
                ParameterDefinition prm = mth.Parameters[i];
                refTypes.Add(prm.ParameterType);

                // custom attributes:
                for (int j = 0; j < prm.CustomAttributes.Count; j++)
                {
                    var attr = prm.CustomAttributes[j];
                    refTypes.Add(attr.Constructor.DeclaringType);
                }
            }

            for (int i = 0; i < mth.CustomAttributes.Count; i++)
            {
                var attr = mth.CustomAttributes[i];
                refTypes.Add(attr.Constructor.DeclaringType);
            }

            if (mth.HasBody)
            {
                // find in instructions:
                for (int j = 0; j < mth.Body.Instructions.Count; j++)
                {
                    var instr = mth.Body.Instructions[j];
                    // In Cecil a TypeReference is also a MemberReference, so type operands pass
                    // through here too. For them, DeclaringType is the enclosing type of a nested
                    // type.
                    if (instr.Operand is MemberReference)
                    {
                        var mr = (MemberReference)instr.Operand;
                        // Members of the method's own declaring type are not recorded through this
                        // check.
                        if (mr.DeclaringType != null && mth.DeclaringType != mr.DeclaringType)
                        {
                            refTypes.Add(mr.DeclaringType);
                        }

                        // find generic instantiations:
                        if (mr is GenericInstanceMethod)
                        {
                            // Type arguments of generic method calls such as M<Foo>() are recorded
                            // so Foo is kept as a dependency.
                            var gim = mr as GenericInstanceMethod;
                            foreach (var typeArg in gim.GenericArguments)
                            {
                                refTypes.Add(typeArg);
                            }
                        }
                    }

                    if (instr.Operand is TypeReference)
                    {
                        refTypes.Add(instr.Operand as TypeReference);
                    }
                }

                for (var j = 0; j < mth.Body.ExceptionHandlers.Count; j++)
                {
                    var exHandler = mth.Body.ExceptionHandlers[j];
                    // Catch clauses name types that are never constructed or called, so they
                    // appear only here.
                    if (exHandler.CatchType != null && exHandler.CatchType != mth.DeclaringType)
                    {
                        refTypes.Add(exHandler.CatchType);
                    }
                }

                for (var j = 0; j < mth.Body.Variables.Count; j++)
                {
                    VariableDefinition variable = mth.Body.Variables[j];
                    refTypes.Add(variable.VariableType);
                }
            }
        }

        private static void GetReflectionSources(TypeDefinition type, ICollection<MethodDefinition> reflectionSources)
        {
            for (var i = 0; i < type.Methods.Count; i++)
            {
                var mth = type.Methods[i];
                GetReflectionSources(mth, reflectionSources);
            }

            for (var i = 0; i < type.NestedTypes.Count; i++)
            {
                GetReflectionSources(type.NestedTypes[i], reflectionSources);
            }
        }

        private static void GetReflectionSources(MethodDefinition mth, ICollection<MethodDefinition> reflectionSources)
        {
            if (!mth.HasBody)
            {
                return;
            }

            for (var i = 0; i < mth.Body.Instructions.Count; i++)
            {
                var instr = mth.Body.Instructions[i];
                var mref = instr.Operand as MethodReference;

                // && binds tighter than ||, so each line pairs one declaring type with one method
                // name. Only names are compared, so every overload of these methods matches.
                if (mref != null && mref.DeclaringType != null &&
                    (mref.DeclaringType.FullName == "System.Type" && mref.Name == "InvokeMember" ||
                    mref.DeclaringType.FullName == "System.Reflection.Assembly" && mref.Name == "CreateInstance" ||
                    mref.DeclaringType.FullName == "System.Reflection.ConstructorInfo" && mref.Name == "Invoke" ||
                    mref.DeclaringType.FullName == "System.Activator" && mref.Name == "CreateInstance"))
                {
                    // The method is added once per matching call, so it can appear several times
                    // unless the collection discards duplicates.
                    reflectionSources.Add(mth);
                }
            }
        }

        private static TypeReference GetTypeConverterType(TypeReference propertyType, DependencyAnalysisContext context)
        {
            TypeDefinition typeDef;
            try
            {
                // A failed resolve means no converter can be read from the type's attributes, so
                // null is returned.
                typeDef = propertyType.Resolve();
            }
            catch
            {
                return null;
            }

            if (typeDef == null)
            {
                return null;
            }

            // The type's namespace is passed as the alternate prefix for converter names given as
            // strings.
            return GetTypeConverterType(context, typeDef.CustomAttributes, typeDef.Namespace, typeDef.Module);            
        }

        private static TypeReference GetTypeConverterType(PropertyDefinition propDef, DependencyAnalysisContext context)
        {
            // No alternate prefix is passed, so a string converter name is looked up only as
            // written.
            return GetTypeConverterType(context, propDef.CustomAttributes, null, propDef.Module);
        }

        private static TypeReference GetTypeConverterType(DependencyAnalysisContext context, IList<CustomAttribute> attributes, string altBaseName, ModuleDefinition firstModuleToTry)
        {
            if (attributes == null)
            {
                return null;
            }

            // Only the first TypeConverterAttribute is used, matched by full type name.
            var convAttr = attributes.FirstOrDefault(at => at.Constructor.DeclaringType.FullName == "System.ComponentModel.TypeConverterAttribute");
            if (convAttr == null)
            {
                return null;
            }

            // The attribute's type-valued constructor argument arrives from Cecil as a
            // TypeReference, and the string-valued one as a string. These two forms are handled
            // below.
            var typeObj = convAttr.ConstructorArguments[0].Value;
            var typeReference = typeObj as TypeReference;
            
            if (typeReference != null)
            {
                return typeReference;
            }
            
            if (typeObj is string)
            {
                var convTypeName = (string)typeObj;
                var converterType = firstModuleToTry.GetType(convTypeName);
                    
                if (converterType != null)
                {
                    return converterType;
                }

                // Searches the other modules of the optimizable assemblies, excluding the module
                // already tried. The enumeration is lazy and is rebuilt at each use.
                var moduleEnumeration = context.OptimizableAssemblies.SelectMany(asm =>
                    asm.Modules.Where(m => m != firstModuleToTry));

                // FirstOrDefault stops at the first module whose GetType succeeds. The assignment
                // inside the lambda leaves that result in converterType, and the return value is
                // discarded. If no module matches, the last assignment leaves it null.
                moduleEnumeration.FirstOrDefault(m => null != (converterType = m.GetType(convTypeName)));
                if (converterType != null)
                {
                    return converterType;
                }

                // altBaseName is the namespace of the property being handled:
                if (!string.IsNullOrWhiteSpace(altBaseName))
                {
                    // A short name is qualified with the namespace. For example, namespace
                    // MyLib.Controls and name ColorConverter give MyLib.Controls.ColorConverter.
                    var convTypeNameAlt = altBaseName + "." + convTypeName;
                    converterType = firstModuleToTry.GetType(convTypeNameAlt);

                    if (converterType != null)
                    {
                        return converterType;
                    }

                    moduleEnumeration.FirstOrDefault(m => null != (converterType = m.GetType(convTypeNameAlt)));
                    if (converterType != null)
                    {
                        return converterType;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Shared outer reporter for both public methods; their sub-phase helpers forward into it
        /// with offsets.
        /// </summary>
        private ProgressHelper progress;
    }
}
