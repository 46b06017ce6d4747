/*
 * Builds, once per compilation, a name-only over-approximation of where NumSharp can appear. The
 * constructor reads every syntax tree for attribute aliases, then for using directives and
 * declarations, recording simple identifier names per type and member. It seeds a set with
 * NumSharp's array type names plus visible names from referenced assemblies that are NumSharp or
 * reference it directly. Two worklist passes spread the seeds along name dependencies: one finds
 * types that may store NumSharp values, the other finds identifiers and types whose mention may
 * involve NumSharp. Public queries read these sets and two caches, and all of them answer false
 * when there is no NumSharp assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace NumSharp.Build.Analyzer
{
    /// <summary>A name-based over-approximation of where NumSharp can be mentioned.</summary>
    internal sealed class NumSharpNameIndex
    {
        /// <summary>
        /// Identifiers whose appearance anywhere in a member declaration makes
        /// BodyMayInvolveNumSharp answer true; it holds the seeds plus every name reached by the
        /// relevance pass.
        /// </summary>
        private readonly HashSet<string> _bodyNames;
        /// <summary>
        /// Simple names of types reached over a type edge in the relevance pass; a method nested at
        /// any depth inside one of these counts as involving NumSharp without its tokens being
        /// read.
        /// </summary>
        private readonly HashSet<string> _relevantTypeNames;
        /// <summary>
        /// Simple names that may store a NumSharp value: seeds, types whose fields, properties,
        /// base list, primary-constructor parameters or inherited constraints mention one, and
        /// aliases of such names.
        /// </summary>
        private readonly HashSet<string> _holdingTypeNames;
        /// <summary>
        /// Names of inheritable members marked with a scope attribute, or methods with an exit
        /// attribute on a parameter; properties add both their name and their get_ name, and scoped
        /// indexers add get_Item.
        /// </summary>
        private readonly HashSet<string> _scopedDeclarationNames;
        /// <summary>
        /// Memoizes IsNumSharpAware per assembly symbol, because the same references are asked
        /// about by many queries, possibly from several threads.
        /// </summary>
        private readonly ConcurrentDictionary<IAssemblySymbol, bool> _numSharpAware = new ConcurrentDictionary<IAssemblySymbol, bool>(SymbolEqualityComparer.Default);
        /// <summary>
        /// Memoizes HasNumSharpMetadataAncestor per type.
        /// </summary>
        private readonly ConcurrentDictionary<INamedTypeSymbol, bool> _metadataAncestor =
            new ConcurrentDictionary<INamedTypeSymbol, bool>(SymbolEqualityComparer.Default);
        private readonly IAssemblySymbol? _sourceAssembly;
        /// <summary>
        /// Stays null when NumSharp is not referenced, which makes every public query answer false.
        /// </summary>
        private readonly IAssemblySymbol? _numSharp;

        /// <summary>
        /// Order matters here. Aliases are read before declarations. Declarations are read before
        /// the metadata seeds, because the static imports found in source decide which static
        /// members of referenced types are seeded. All seeds are complete before the two fixed
        /// points, which never revisit them.
        /// </summary>
        public NumSharpNameIndex(Compilation compilation, KnownTypes known)
        {
            if (compilation is null)
                throw new ArgumentNullException(nameof(compilation));
            if (known is null)
                throw new ArgumentNullException(nameof(known));

            _sourceAssembly = compilation.Assembly;
            _numSharp = known.NumSharpAssembly;

            // Facts are gathered per declaration across all trees, so a partial type yields one
            // entry per part under the same name, and the fixed points merge them by name.
            var declarations = new List<TypeDeclarationFacts>();
            var aliases = new List<AliasFacts>();
            // Simple names of types imported with using static; for example, using static
            // Lib.Helpers; records Helpers.
            var staticImports = new HashSet<string>(StringComparer.Ordinal);
            _scopedDeclarationNames = new HashSet<string>(StringComparer.Ordinal);

            // All trees' aliases first, so that inheritability is decided independently of
            // source order.
            var scopeNames = new HashSet<string>(ScopeAttributeNames, StringComparer.Ordinal);
            var exitNames = new HashSet<string>(ExitAttributeNames, StringComparer.Ordinal);
            foreach (var tree in compilation.SyntaxTrees)
            {
                CollectAttributeAliases(tree.GetRoot(), scopeNames, exitNames);
            }

            foreach (var tree in compilation.SyntaxTrees)
            {
                CollectDeclarations(tree.GetRoot(), declarations, aliases, staticImports, scopeNames, exitNames);
            }

            // Matching is by simple name with ordinal comparison, so any same-named type is
            // treated alike; this can only add true answers, never remove them.
            var seeds = new HashSet<string>(StringComparer.Ordinal) { known.NDArray.Name };
            if (known.INDArrayCarrier is not null)
                seeds.Add(known.INDArrayCarrier.Name);

            foreach (var reference in compilation.SourceModule.ReferencedAssemblySymbols)
            {
                // The compilation's own assembly is described by the syntax passes, so it is not
                // read as metadata here.
                if (SymbolEqualityComparer.Default.Equals(reference, _sourceAssembly))
                    continue;
                // Only assemblies that are NumSharp itself or reference it directly can contribute
                // names.
                if (!IsNumSharpAware(reference))
                    continue;

                AddMetadataNames(reference, seeds, staticImports);
            }

            // Both passes start from the same finished seed set; the holding pass follows only
            // storage edges, while the relevance pass also follows member signatures and
            // declaration headers.
            _holdingTypeNames = HoldingFixedPoint(seeds, declarations, aliases);
            (_bodyNames, _relevantTypeNames) = RelevanceFixedPoint(seeds, declarations, aliases);
        }

        /// <summary>Whether the method or member could mention NumSharp. False means it cannot.</summary>
        public bool BodyMayInvolveNumSharp(IMethodSymbol method)
        {
            if (method is null)
                return false;
            if (_numSharp is null)
                return false;

            for (var containingType = method.ContainingType; containingType is not null; containingType = containingType.ContainingType)
            {
                if (_relevantTypeNames.Contains(containingType.Name))
                    return true;
            }

            var references = method.DeclaringSyntaxReferences;
            // Methods without declaring syntax come from metadata or are implicitly declared;
            // there is nothing to read, so the answer errs toward true.
            if (references.Length == 0)
                return true;

            foreach (var reference in references)
            {
                // An accessor is not a BaseMethodDeclarationSyntax, so an accessor's tokens are
                // read together with its whole property, indexer or event declaration.
                foreach (var token in MemberDeclarationOf(reference.GetSyntax()).DescendantTokens())
                {
                    if (token.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.IdentifierToken) && _bodyNames.Contains(token.ValueText))
                        return true;
                }
            }

            return false;
        }

        /// <summary>Whether a source type may hold NumSharp. False means no instance of it does.</summary>
        public bool SourceTypeMayHold(INamedTypeSymbol type)
        {
            // A plain name lookup. Generic types are matched by name without arity, so List<T> and
            // a non-generic List share one answer.
            return type is not null && _numSharp is not null && _holdingTypeNames.Contains(type.Name);
        }

        /// <summary>Whether an override can inherit the scope attribute it does not declare itself.</summary>
        public bool MayInheritScope(IMethodSymbol method)
        {
            // Static methods cannot override, so they never inherit the attribute.
            if (method is null || method.IsStatic || _numSharp is null)
                return false;

            // The method's own name, as recorded from any inheritable scoped declaration in
            // source, is enough; a property getter matches through its get_ name.
            if (_scopedDeclarationNames.Contains(method.Name))
                return true;

            // An explicit implementation carries a qualified symbol name, so the implemented
            // interface member's name is checked instead.
            foreach (var implemented in method.ExplicitInterfaceImplementations)
            {
                if (_scopedDeclarationNames.Contains(implemented.Name))
                    return true;
            }

            // Accessors of a property are also matched through the property's name.
            if (method.AssociatedSymbol is IPropertySymbol property && _scopedDeclarationNames.Contains(property.Name))
                return true;

            // Otherwise only a base type or interface from a NumSharp-aware referenced assembly
            // can supply the attribute, since _scopedDeclarationNames is filled from source syntax
            // alone.
            var containingType = method.ContainingType;
            return containingType is not null && HasNumSharpMetadataAncestor(containingType);
        }

        /// <summary>
        /// An assembly counts as aware when it is the NumSharp assembly or one of its modules
        /// references it directly; references through an intermediate assembly are not followed.
        /// </summary>
        public bool IsNumSharpAware(IAssemblySymbol? assembly)
        {
            if (assembly is null || _numSharp is null)
                return false;

            // Under contention GetOrAdd may run the factory more than once, which does no harm
            // because the result depends only on the assembly.
            return _numSharpAware.GetOrAdd(assembly, a =>
            {
                if (SymbolEqualityComparer.Default.Equals(a, _numSharp))
                    return true;

                foreach (var module in a.Modules)
                {
                    foreach (var referenced in module.ReferencedAssemblySymbols)
                    {
                        if (SymbolEqualityComparer.Default.Equals(referenced, _numSharp))
                            return true;
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Walks the whole base-type chain, then every interface including inherited ones, and
        /// stops at the first one declared in a NumSharp-aware assembly other than the
        /// compilation's own.
        /// </summary>
        private bool HasNumSharpMetadataAncestor(INamedTypeSymbol type)
        {
            return _metadataAncestor.GetOrAdd(type, t =>
            {
                for (var ancestor = t.BaseType; ancestor is not null; ancestor = ancestor.BaseType)
                {
                    if (IsNumSharpMetadataType(ancestor))
                        return true;
                }

                foreach (var iface in t.AllInterfaces)
                {
                    if (IsNumSharpMetadataType(iface))
                        return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Source-declared types are excluded because their scope attributes are already tracked by
        /// name.
        /// </summary>
        private bool IsNumSharpMetadataType(INamedTypeSymbol t)
        {
            var containing = t.ContainingAssembly;
            return containing is not null
                && !SymbolEqualityComparer.Default.Equals(containing, _sourceAssembly)
                && IsNumSharpAware(containing);
        }

        /// <summary>
        /// Builds a reverse map from each mentioned name to the declarations and aliases that
        /// mention it in storage positions, then spreads from the seeds with a stack. A name is
        /// pushed only when first added, so cycles terminate. Example: seeds {NDArray}, class A {
        /// NDArray x; }, class B { A a; } and using C = B; give the edges NDArray→A, A→B, B→C and
        /// the result {NDArray, A, B, C}.
        /// </summary>
        private static HashSet<string> HoldingFixedPoint(
            HashSet<string> seeds,
            List<TypeDeclarationFacts> declarations,
            List<AliasFacts> aliases)
        {
            var result = new HashSet<string>(seeds, StringComparer.Ordinal);
            var dependents = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            void Depend(string mentioned, string dependent)
            {
                if (!dependents.TryGetValue(mentioned, out var list))
                    dependents.Add(mentioned, list = new List<string>());
                list.Add(dependent);
            }

            foreach (var declaration in declarations)
            {
                foreach (var name in declaration.StorageNames)
                    Depend(name, declaration.Name);
            }

            foreach (var alias in aliases)
            {
                foreach (var target in alias.TargetNames)
                    Depend(target, alias.Name);
            }

            // The stack starts with every seed, so names reachable from any seed are visited.
            var work = new Stack<string>(result);
            while (work.Count > 0)
            {
                var mentioned = work.Pop();
                if (!dependents.TryGetValue(mentioned, out var list))
                    continue;

                foreach (var dependent in list)
                {
                    if (result.Add(dependent))
                        work.Push(dependent);
                }
            }

            return result;
        }

        /// <summary>
        /// Works like HoldingFixedPoint but with labelled edges. A relevant name in a type's header
        /// makes that type relevant as a type. A relevant name in a member signature makes both the
        /// member's own names and its declaring type relevant. Every reached name lands in the
        /// first set; only names reached over a type edge land in the second. Example: NDArray
        /// Make() in class F adds NDArray→Make and NDArray→F, so any body naming Make is flagged,
        /// and so is every method of F.
        /// </summary>
        private static (HashSet<string> Bodies, HashSet<string> Types) RelevanceFixedPoint(
            HashSet<string> seeds,
            List<TypeDeclarationFacts> declarations,
            List<AliasFacts> aliases)
        {
            var relevant = new HashSet<string>(seeds, StringComparer.Ordinal);
            var types = new HashSet<string>(StringComparer.Ordinal);
            var dependents = new Dictionary<string, List<(string Target, bool IsType)>>(StringComparer.Ordinal);

            void Depend(string mentioned, string dependent, bool isType)
            {
                if (!dependents.TryGetValue(mentioned, out var list))
                    dependents.Add(mentioned, list = new List<(string, bool)>());
                list.Add((dependent, isType));
            }

            foreach (var declaration in declarations)
            {
                foreach (var name in declaration.DeclarationNames)
                    Depend(name, declaration.Name, true);

                // A member with no signature names adds no edges, so this declaration never makes
                // its names relevant.
                foreach (var member in declaration.Members)
                {
                    foreach (var name in member.SignatureNames)
                    {
                        foreach (var body in member.Names)
                            Depend(name, body, false);

                        Depend(name, declaration.Name, true);
                    }
                }
            }

            foreach (var alias in aliases)
            {
                foreach (var target in alias.TargetNames)
                    Depend(target, alias.Name, false);
            }

            var work = new Stack<string>(relevant);
            while (work.Count > 0)
            {
                var mentioned = work.Pop();
                if (!dependents.TryGetValue(mentioned, out var list))
                    continue;

                foreach (var (target, isType) in list)
                {
                    // A name can be reached over several edges, so a type edge is recorded before
                    // the novelty check; this marks a name as a type even when it was already
                    // relevant through a non-type edge.
                    if (isType)
                        types.Add(target);

                    if (relevant.Add(target))
                        work.Push(target);
                }
            }

            return (relevant, types);
        }

        /// <summary>
        /// Walks every namespace and type of a referenced assembly depth-first. It adds to the
        /// seeds the simple name of each visible type, and of each static member reachable by bare
        /// name whose type involves NumSharp. Namespace names themselves are never added.
        /// </summary>
        private void AddMetadataNames(IAssemblySymbol assembly, HashSet<string> seeds, HashSet<string> staticImports)
        {
            // Internals of a referenced assembly are visible only if it has named this one
            // as a friend.
            var seesInternals = assembly.GivesAccessTo(_sourceAssembly);
            var pending = new Stack<INamespaceOrTypeSymbol>();
            pending.Push(assembly.GlobalNamespace);

            while (pending.Count > 0)
            {
                var symbol = pending.Pop();
                if (symbol is INamespaceSymbol ns)
                {
                    foreach (var nested in ns.GetNamespaceMembers())
                        pending.Push(nested);
                    foreach (var nested in ns.GetTypeMembers())
                        pending.Push(nested);
                    continue;
                }

                var type = (INamedTypeSymbol)symbol;
                // An invisible type is skipped before its nested types are pushed, so nothing
                // inside it is seeded either.
                if (!IsVisible(type, seesInternals))
                    continue;

                seeds.Add(type.Name);

                foreach (var nested in type.GetTypeMembers())
                    pending.Push(nested);

                // Static members are reachable by bare name only through a static import
                // or as extension methods.
                var importable = staticImports.Contains(type.Name);
                if (!importable && !type.MightContainExtensionMethods)
                    continue;

                foreach (var member in type.GetMembers())
                {
                    if (!member.IsStatic || !IsVisible(member, seesInternals))
                        continue;

                    var extension = member is IMethodSymbol method && method.IsExtensionMethod;
                    if (!importable && !extension)
                        continue;

                    // The member's value type must involve NumSharp, as with a property of type
                    // NDArray[]; member kinds without a type, such as nested types, give null here
                    // and are dropped.
                    if (!InvolvesNumSharp(TypeOf(member)))
                        continue;

                    // Extension methods whose receiver type already involves NumSharp are left
                    // out, so only those producing NumSharp values from other receivers are
                    // seeded.
                    if (extension && InvolvesNumSharp(((IMethodSymbol)member).Parameters[0].Type))
                        continue;

                    seeds.Add(member.Name);
                }
            }
        }

        /// <summary>
        /// Protected counts as visible because a source type deriving from the referenced type may
        /// reach it; the internal forms need friend access, and private or any other accessibility
        /// never counts.
        /// </summary>
        private static bool IsVisible(ISymbol symbol, bool seesInternals)
        {
            switch (symbol.DeclaredAccessibility)
            {
                case Accessibility.Public:
                case Accessibility.Protected:
                case Accessibility.ProtectedOrInternal:
                    return true;

                case Accessibility.Internal:
                case Accessibility.ProtectedAndInternal:
                    return seesInternals;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps a member to the type that a bare use of it yields: a method's return type, or the
        /// declared type of a property, field or event; any other member kind gives null.
        /// </summary>
        private static ITypeSymbol? TypeOf(ISymbol member)
        {
            switch (member)
            {
                case IMethodSymbol method: return method.ReturnType;
                case IPropertySymbol property: return property.Type;
                case IFieldSymbol field: return field.Type;
                case IEventSymbol ev: return ev.Type;
                default: return null;
            }
        }

        /// <summary>
        /// Unwraps arrays and pointers step by step. For a named type it answers true if the type's
        /// assembly is NumSharp-aware or any type argument, checked recursively, involves NumSharp.
        /// Type parameters, function pointers and other kinds answer false. The cap of 32 bounds
        /// only the unwrapping within one call, and each type argument starts its own count.
        /// Example: NDArray[][] unwraps two array levels and then returns true because NDArray's
        /// assembly is NumSharp.
        /// </summary>
        private bool InvolvesNumSharp(ITypeSymbol? type)
        {
            for (var depth = 0; depth < 32 && type is not null; depth++)
            {
                switch (type)
                {
                    case IArrayTypeSymbol array:
                        type = array.ElementType;
                        break;

                    case IPointerTypeSymbol pointer:
                        type = pointer.PointedAtType;
                        break;

                    case INamedTypeSymbol named:
                        if (IsNumSharpAware(named.ContainingAssembly))
                            return true;

                        foreach (var argument in named.TypeArguments)
                        {
                            if (InvolvesNumSharp(argument))
                                return true;
                        }

                        return false;

                    default:
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Simple names that mark a scope attribute, each with and without the Attribute suffix,
        /// since either spelling can appear in source.
        /// </summary>
        private static readonly HashSet<string> ScopeAttributeNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "NDScoped", "NDScopedAttribute",
            "NDScopedAsync", "NDScopedAsyncAttribute",
            "NDScopedCovered", "NDScopedCoveredAttribute",
        };

        /// <summary>
        /// Exit attribute names, which are looked for only on method parameters.
        /// </summary>
        private static readonly HashSet<string> ExitAttributeNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "NDScopedExit", "NDScopedExitAttribute",
        };

        /// <summary>
        /// Adds the alias name of every using alias whose target's last identifier is a scope or
        /// exit attribute name. The sets are shared across trees, so an alias declared in one file
        /// is honoured when attributes in any file are matched.
        /// </summary>
        private static void CollectAttributeAliases(SyntaxNode root, HashSet<string> scopeNames, HashSet<string> exitNames)
        {
            // using A = NumSharp.NDScoped; names the attribute A.
            foreach (var u in UsingDirectives(root))
            {
                if (u.Alias is null || u.Name is null)
                    continue;

                var targetName = LastIdentifier(u.Name);
                if (targetName is null)
                    continue;

                if (ScopeAttributeNames.Contains(targetName))
                    scopeNames.Add(u.Alias.Name.Identifier.ValueText);
                else if (ExitAttributeNames.Contains(targetName))
                    exitNames.Add(u.Alias.Name.Identifier.ValueText);
            }
        }

        /// <summary>
        /// Yields file-level usings, then the usings of every namespace declaration, nested ones
        /// included; the descent predicate enters only the compilation unit and namespaces, so
        /// usings are never sought inside types.
        /// </summary>
        private static IEnumerable<UsingDirectiveSyntax> UsingDirectives(SyntaxNode root)
        {
            if (root is CompilationUnitSyntax compilationUnit)
            {
                foreach (var u in compilationUnit.Usings)
                    yield return u;
            }

            foreach (var node in root.DescendantNodes(n => n is CompilationUnitSyntax || n is BaseNamespaceDeclarationSyntax))
            {
                if (node is BaseNamespaceDeclarationSyntax ns)
                {
                    foreach (var u in ns.Usings)
                        yield return u;
                }
            }
        }

        /// <summary>
        /// Per tree, records each using alias as AliasFacts, each using static by its last
        /// identifier, and then each type and delegate declared at file or namespace level. Nested
        /// types are left to CollectType, and enums are not recorded.
        /// </summary>
        private void CollectDeclarations(
            SyntaxNode root,
            List<TypeDeclarationFacts> declarations,
            List<AliasFacts> aliases,
            HashSet<string> staticImports,
            HashSet<string> scopeNames,
            HashSet<string> exitNames)
        {
            foreach (var u in UsingDirectives(root))
            {
                if (u.Name is null)
                    continue;

                if (u.Alias is not null)
                {
                    var alias = new AliasFacts { Name = u.Alias.Name.Identifier.ValueText };
                    // Every identifier of the target is kept, so using M =
                    // System.Collections.Generic.List<NDArray>; makes M depend on NDArray as well
                    // as on List.
                    AddNames(u.Name, alias.TargetNames);
                    aliases.Add(alias);
                }
                else if (!u.StaticKeyword.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.None))
                {
                    var last = LastIdentifier(u.Name);
                    if (last is not null)
                        staticImports.Add(last);
                }
            }

            foreach (var node in root.DescendantNodes(n => n is CompilationUnitSyntax || n is BaseNamespaceDeclarationSyntax))
            {
                if (node is TypeDeclarationSyntax type)
                {
                    CollectType(type, null, declarations, scopeNames, exitNames);
                }
                else if (node is DelegateDeclarationSyntax del)
                {
                    declarations.Add(DelegateFacts(del));
                }
            }
        }

        /// <summary>
        /// Records one TypeDeclarationFacts per declaration and recurses into nested types, passing
        /// down the constraint names collected so far. Constraint, base-list and
        /// primary-constructor names go into both the header and storage sets. Each member kind
        /// adds its type names as signature names, and fields and properties add them as storage
        /// names too. Scoped inheritable properties, indexers and methods are recorded by name
        /// along the way.
        /// </summary>
        private void CollectType(
            TypeDeclarationSyntax type,
            HashSet<string>? inheritedConstraintNames,
            List<TypeDeclarationFacts> declarations,
            HashSet<string> scopeNames,
            HashSet<string> exitNames)
        {
            var facts = new TypeDeclarationFacts { Name = type.Identifier.ValueText };
            var inInterface = type is InterfaceDeclarationSyntax;

            var constraintNames = new HashSet<string>(StringComparer.Ordinal);
            // Nested types inherit the enclosing type's constraint names because they can use its
            // type parameters.
            if (inheritedConstraintNames is not null)
                constraintNames.UnionWith(inheritedConstraintNames);

            foreach (var clause in type.ConstraintClauses)
                AddNames(clause, constraintNames);

            facts.DeclarationNames.UnionWith(constraintNames);
            facts.StorageNames.UnionWith(constraintNames);

            if (type.BaseList is not null)
            {
                AddNames(type.BaseList, facts.DeclarationNames);
                AddNames(type.BaseList, facts.StorageNames);
            }

            if (type.ParameterList is not null)
            {
                AddNames(type.ParameterList, facts.DeclarationNames);
                AddNames(type.ParameterList, facts.StorageNames);
            }

            foreach (var member in type.Members)
            {
                if (member is TypeDeclarationSyntax nested)
                {
                    CollectType(nested, constraintNames, declarations, scopeNames, exitNames);
                    continue;
                }

                if (member is DelegateDeclarationSyntax del)
                {
                    declarations.Add(DelegateFacts(del));
                    continue;
                }

                if (member is FieldDeclarationSyntax field)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(field.Declaration.Type, memberFacts.SignatureNames);
                    // Only field and property types count as storage; event fields, events,
                    // indexers, methods and operators contribute signature names only.
                    AddNames(field.Declaration.Type, facts.StorageNames);
                    foreach (var variable in field.Declaration.Variables)
                        memberFacts.Names.Add(variable.Identifier.ValueText);
                    facts.Members.Add(memberFacts);
                    continue;
                }

                if (member is EventFieldDeclarationSyntax eventField)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(eventField.Declaration.Type, memberFacts.SignatureNames);
                    foreach (var variable in eventField.Declaration.Variables)
                        memberFacts.Names.Add(variable.Identifier.ValueText);
                    facts.Members.Add(memberFacts);
                    continue;
                }

                if (member is PropertyDeclarationSyntax property)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(property.Type, memberFacts.SignatureNames);
                    AddNames(property.Type, facts.StorageNames);
                    memberFacts.Names.Add(property.Identifier.ValueText);
                    facts.Members.Add(memberFacts);

                    if (IsInheritable(property, inInterface) && HasAttribute(property.AttributeLists, scopeNames))
                    {
                        _scopedDeclarationNames.Add(property.Identifier.ValueText);
                        // A property getter is a method named get_ plus the property name, so
                        // recording it lets MayInheritScope match the getter symbol directly.
                        _scopedDeclarationNames.Add("get_" + property.Identifier.ValueText);
                    }
                    continue;
                }

                if (member is IndexerDeclarationSyntax indexer)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(indexer.Type, memberFacts.SignatureNames);
                    facts.Members.Add(memberFacts);

                    if (IsInheritable(indexer, inInterface) && HasAttribute(indexer.AttributeLists, scopeNames))
                        _scopedDeclarationNames.Add("get_Item");
                    continue;
                }

                if (member is EventDeclarationSyntax ev)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(ev.Type, memberFacts.SignatureNames);
                    memberFacts.Names.Add(ev.Identifier.ValueText);
                    facts.Members.Add(memberFacts);
                    continue;
                }

                if (member is MethodDeclarationSyntax method)
                {
                    CollectMethod(method, facts, inInterface, scopeNames, exitNames);
                    continue;
                }

                if (member is OperatorDeclarationSyntax op)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(op.ReturnType, memberFacts.SignatureNames);
                    AddNames(op.ParameterList, memberFacts.SignatureNames);
                    facts.Members.Add(memberFacts);
                    continue;
                }

                if (member is ConversionOperatorDeclarationSyntax conversion)
                {
                    var memberFacts = new MemberFacts();
                    AddNames(conversion.Type, memberFacts.SignatureNames);
                    AddNames(conversion.ParameterList, memberFacts.SignatureNames);
                    facts.Members.Add(memberFacts);
                    continue;
                }

                // The remaining field, method-like and property-like forms, such as constructors,
                // and nested enums contribute no names.
                if (member is BaseFieldDeclarationSyntax ||
                    member is BaseMethodDeclarationSyntax ||
                    member is BasePropertyDeclarationSyntax ||
                    member is EnumDeclarationSyntax)
                {
                    continue;
                }

                // Other member forms are scanned for nested method and property declarations.
                foreach (var node in member.DescendantNodes(n => n is not BlockSyntax && n is not ArrowExpressionClauseSyntax))
                {
                    if (node is MethodDeclarationSyntax m)
                        CollectMethod(m, facts, inInterface, scopeNames, exitNames);
                    else if (node is PropertyDeclarationSyntax p)
                    {
                        var memberFacts = new MemberFacts();
                        AddNames(p.Type, memberFacts.SignatureNames);
                        memberFacts.Names.Add(p.Identifier.ValueText);
                        facts.Members.Add(memberFacts);
                    }
                }
            }

            // The type is added after its nested types, but the fixed points build all edges
            // before spreading, so list order does not change their results.
            declarations.Add(facts);
        }

        /// <summary>
        /// A method's signature names are its return type and constraint-clause identifiers. Its
        /// own name becomes a body name once one of them is relevant.
        /// </summary>
        private void CollectMethod(
            MethodDeclarationSyntax method,
            TypeDeclarationFacts facts,
            bool isInterface,
            HashSet<string> scopeNames,
            HashSet<string> exitNames)
        {
            var memberFacts = new MemberFacts();
            AddNames(method.ReturnType, memberFacts.SignatureNames);
            foreach (var clause in method.ConstraintClauses)
                AddNames(clause, memberFacts.SignatureNames);

            memberFacts.Names.Add(method.Identifier.ValueText);
            facts.Members.Add(memberFacts);

            // A non-inheritable method is still recorded for relevance but cannot pass a scope
            // attribute on to overrides.
            if (!IsInheritable(method, isInterface))
                return;

            // A scope attribute on the method, or an exit attribute on any of its parameters,
            // marks the method's name.
            if (HasAttribute(method.AttributeLists, scopeNames) || HasParameterAttribute(method.ParameterList, exitNames))
                _scopedDeclarationNames.Add(method.Identifier.ValueText);
        }

        /// <summary>
        /// A delegate's return and parameter types go only into its header names, so it can become
        /// a relevant type but adds no storage edges of its own.
        /// </summary>
        private static TypeDeclarationFacts DelegateFacts(DelegateDeclarationSyntax del)
        {
            var facts = new TypeDeclarationFacts { Name = del.Identifier.ValueText };
            AddNames(del.ReturnType, facts.DeclarationNames);
            AddNames(del.ParameterList, facts.DeclarationNames);
            return facts;
        }

        /// <summary>
        /// Interface members count as inheritable whatever their modifiers; class and struct
        /// members count only with override, virtual or abstract.
        /// </summary>
        private static bool IsInheritable(MemberDeclarationSyntax member, bool inInterface)
        {
            if (inInterface)
                return true;

            foreach (var modifier in member.Modifiers)
            {
                if (modifier.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.OverrideKeyword) ||
                    modifier.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.VirtualKeyword) ||
                    modifier.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.AbstractKeyword))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches by the attribute's last identifier, so [NDScoped], [NDScopedAttribute] and
        /// [NumSharp.NDScoped] all match, with arguments ignored.
        /// </summary>
        private static bool HasAttribute(SyntaxList<AttributeListSyntax> lists, HashSet<string> names)
        {
            foreach (var list in lists)
            {
                foreach (var attribute in list.Attributes)
                {
                    var name = LastIdentifier(attribute.Name);
                    if (name is not null && names.Contains(name))
                        return true;
                }
            }

            return false;
        }

        private static bool HasParameterAttribute(ParameterListSyntax? parameters, HashSet<string> names)
        {
            if (parameters is null)
                return false;

            foreach (var parameter in parameters.Parameters)
            {
                if (HasAttribute(parameter.AttributeLists, names))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects every identifier token beneath the node, so qualifiers and generic arguments
        /// are included, and passing a parameter list adds parameter names as well as their types;
        /// a null node adds nothing.
        /// </summary>
        private static void AddNames(SyntaxNode? node, HashSet<string> names)
        {
            if (node is null)
                return;

            foreach (var token in node.DescendantTokens())
            {
                if (token.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.IdentifierToken))
                    names.Add(token.ValueText);
            }
        }

        /// <summary>
        /// Returns the rightmost simple identifier: A.B.C gives C, global::X gives X and
        /// List&lt;T&gt; gives List; any other name form gives null, and callers skip it.
        /// </summary>
        private static string? LastIdentifier(NameSyntax name)
        {
            switch (name)
            {
                case IdentifierNameSyntax id:
                    return id.Identifier.ValueText;

                case GenericNameSyntax generic:
                    return generic.Identifier.ValueText;

                case QualifiedNameSyntax qualified:
                    return LastIdentifier(qualified.Right);

                case AliasQualifiedNameSyntax aliased:
                    return LastIdentifier(aliased.Name);

                default:
                    return null;
            }
        }

        private static SyntaxNode MemberDeclarationOf(SyntaxNode node)
        {
            // Climbs to the nearest member, type or compilation unit, past any local function so
            // that its captures are seen. If none is found, the node itself is returned.
            for (SyntaxNode? current = node; current is not null; current = current.Parent)
            {
                if (current is BasePropertyDeclarationSyntax ||
                    current is BaseMethodDeclarationSyntax ||
                    current is BaseTypeDeclarationSyntax ||
                    current is CompilationUnitSyntax)
                {
                    return current;
                }
            }

            return node;
        }

        /// <summary>
        /// StorageNames feed the holding pass. DeclarationNames are header names that make the type
        /// relevant in the relevance pass. Members pair signature names with the names they make
        /// relevant.
        /// </summary>
        private sealed class TypeDeclarationFacts
        {
            public string Name = "";
            public readonly HashSet<string> StorageNames = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> DeclarationNames = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<MemberFacts> Members = new List<MemberFacts>();
        }

        /// <summary>
        /// Names holds the member's own identifiers, several for a field that declares multiple
        /// variables; SignatureNames holds the type identifiers that make those names relevant.
        /// </summary>
        private sealed class MemberFacts
        {
            public readonly List<string> Names = new List<string>();
            public readonly HashSet<string> SignatureNames = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A using alias. In both passes Name depends on every identifier in its target, always
        /// over a non-type edge.
        /// </summary>
        private sealed class AliasFacts
        {
            public string Name = "";
            public readonly HashSet<string> TargetNames = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
