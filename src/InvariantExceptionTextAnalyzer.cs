/*
 * Reports exception-message text that formats a number or other culture-sensitive value with the
 * current culture. At compilation start a Scanner resolves the well-known type symbols. Exception
 * creations and constructor calls scan each string argument: their findings are reported at once,
 * and the source methods whose text the argument reads become roots. Returns of string-returning
 * methods are scanned and stored per method as producers. At compilation end a walk from the roots
 * over the producers' edges reports every reached method's findings, and a location set shared by
 * all callbacks keeps one diagnostic per location.
 */
namespace NumSharp.Build.Analyzer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Runtime.CompilerServices;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.Diagnostics;
    using Microsoft.CodeAnalysis.Operations;

    /// <summary>
    /// NDW020: an exception message formats a number with the
    /// <b>current</b> culture, so the text changes with the culture (de-DE "1,5",
    /// sv-SE U+2212, ar-SA U+061C, en-US "∞") while NumPy's texts never do.
    ///
    /// NumSharp's own build rule, off by default (<c>NumSharp.Core</c> turns it on as
    /// an error in its <c>.editorconfig</c>).
    ///
    /// Checked: the string arguments of an exception's constructor (<c>new</c>, or a
    /// <c>: base(...)</c> call), the locals they read (their assignments and
    /// <c>StringBuilder</c> appends in the same body), and the returned text of any
    /// method, local function or property getter of the compilation that such an
    /// argument calls, or whose type's <c>ToString</c> override it formats, transitively.
    /// Flagged: a number, object, dynamic, <c>ValueType</c> or type parameter formatted
    /// without a format provider — an interpolation hole, a <c>+</c> operand,
    /// <c>ToString()</c>, <c>Convert.ToString</c>, <c>string.Format</c>,
    /// <c>string.Join</c> / <c>Concat</c>, <c>StringBuilder.Append</c> / <c>AppendFormat</c>
    /// / <c>AppendJoin</c> / <c>Insert</c>, and a number passed as an
    /// <c>ArgumentOutOfRangeException</c>'s <c>actualValue</c> (its <c>Message</c>
    /// appends it with the current culture). An interpolated string handed to a handler
    /// that takes a provider, or converted to <c>FormattableString</c>, chose its culture.
    /// Not followed: a message passed in through a parameter, and text built in a field.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class InvariantExceptionTextAnalyzer : DiagnosticAnalyzer
    {
        private const string Category = "NumSharp.Build";
        private const string HelpLink = "https://docs.numsharp.example/exceptions.html#culture-independent-texts";
        private const string Title = "An exception message formats a number with the current culture";
        /// <summary>
        /// Appended to both message formats, so every diagnostic of either descriptor ends with the
        /// same ordered list of remedies.
        /// </summary>
        private const string Fixes = "Take the first fix that fits: " +
            "(1) an interpolated string: wrap it as string.Create(CultureInfo.InvariantCulture, $\"...\") (a + chain of interpolated strings as one); " +
            "(2) ToString, Convert.ToString, string.Format or StringBuilder.AppendFormat: pass CultureInfo.InvariantCulture; " +
            "(3) a + operand, string.Join, StringBuilder.Append or an ArgumentOutOfRangeException actualValue of a number: format the number with ToString(CultureInfo.InvariantCulture). " +
            "Never change CultureInfo.CurrentCulture to fix it.";
        /// <summary>
        /// Shared long description of both descriptors; it repeats the class summary as plain text
        /// because descriptor text cannot carry XML markup.
        /// </summary>
        private const string Description = "NumSharp's own build rule, off by default (NumSharp.Core turns it on as an error in its .editorconfig): " +
            "every exception text is culture-independent, as NumPy's are. " +
            "Checked: the string arguments of an exception's constructor (new, or a : base(...) call), the locals they read (their assignments and StringBuilder appends in the same body), and the returned text of any method, local function or property getter of the compilation that such an argument calls, or whose type's ToString override it formats, transitively. " +
            "Flagged: a number, object, dynamic, ValueType or type parameter formatted without a format provider: an interpolation hole, a + operand, ToString(), Convert.ToString, string.Format, string.Join / Concat, StringBuilder.Append / AppendFormat / AppendJoin / Insert, and a number passed as an ArgumentOutOfRangeException's actualValue (its Message appends it with the current culture). An interpolated string handed to a handler that takes a provider, or converted to FormattableString, chose its culture. Not followed: a message passed in through a parameter, and text built in a field.";

        /// <summary>
        /// Both descriptors share the id NDW020, the category, the Error severity and the disabled
        /// default; they differ only in message format and custom tags.
        /// </summary>
        static DiagnosticDescriptor Rule(string id, string message, params string[] customTags)
        {
            return new DiagnosticDescriptor(
                id, Title, message, Category, DiagnosticSeverity.Error,
                isEnabledByDefault: false,
                description: Description, helpLinkUri: HelpLink, customTags: customTags);
        }

        /// <summary>
        /// Reported during the operation callbacks, where the culture-dependent formatting sits in
        /// the exception's argument itself; {0} receives the finding's What text.
        /// </summary>
        internal static readonly DiagnosticDescriptor Nw020 = Rule("NDW020",
            "{0} formats a number with the current culture inside an exception message, " +
            "so the text changes with the culture (de-DE '1,5', sv-SE U+2212 and " +
            "ar-SA U+061C minus signs, en-US '∞') while NumPy's texts never do. " +
            Fixes);

        /// <summary>
        /// Reported only from the compilation-end action, for formatting inside a method whose
        /// returned text reaches an exception; {1} is that method's name. The CompilationEnd tag
        /// marks it as a diagnostic that exists only after the whole compilation was seen.
        /// </summary>
        internal static readonly DiagnosticDescriptor Nw020Reached = Rule("NDW020",
            "{0} formats a number with the current culture in '{1}', whose text reaches " +
            "an exception message, so the text changes with the culture (de-DE '1,5', " +
            "sv-SE U+2212 and ar-SA U+061C minus signs, en-US '∞') while NumPy's texts " +
            "never do. " +
            Fixes, WellKnownDiagnosticTags.CompilationEnd);

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics
        {
            get { return ImmutableArray.Create(Nw020, Nw020Reached); }
        }

        public override void Initialize(AnalysisContext context)
        {
            // Callbacks may run in parallel, which is why every collection in CompilationState is
            // concurrent.
            context.EnableConcurrentExecution();
            // Generated code is neither analyzed nor reported on.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);

            context.RegisterCompilationStartAction(start =>
            {
                // One Scanner per compilation, because its type symbols belong to that compilation
                // and cannot be compared with another's.
                var scanner = Scanner.Create(start.Compilation);
                if (scanner == null)
                    return; // nothing to scan without System.Exception
                // Shared by the operation actions, which fill it, and the end action, which reads
                // it once all of them have run.
                var state = new CompilationState();
                start.RegisterOperationAction(ctx => OnObjectCreation(ctx, scanner, state), OperationKind.ObjectCreation);
                start.RegisterOperationAction(ctx => OnInvocation(ctx, scanner, state), OperationKind.Invocation);
                start.RegisterOperationAction(ctx => OnReturn(ctx, scanner, state), OperationKind.Return);
                start.RegisterCompilationEndAction(ctx => OnCompilationEnd(ctx, state));
            });
        }

        static void OnObjectCreation(OperationAnalysisContext context, Scanner scanner, CompilationState state)
        {
            var creation = (IObjectCreationOperation)context.Operation;
            // Only types whose base chain reaches System.Exception, the exception type itself
            // included.
            if (!scanner.IsException(creation.Type))
                return;

            ScanMessageArguments(context, creation.Arguments, scanner, state);
        }

        static void OnInvocation(OperationAnalysisContext context, Scanner scanner, CompilationState state)
        {
            // A : this(...) chaining call also passes this test, since only the method kind and
            // the containing type are checked.
            var invocation = (IInvocationOperation)context.Operation;
            // A : base(...) call.
            if (invocation.TargetMethod.MethodKind != MethodKind.Constructor ||
                !scanner.IsException(invocation.TargetMethod.ContainingType))
                return;

            ScanMessageArguments(context, invocation.Arguments, scanner, state);
        }

        static void ScanMessageArguments(OperationAnalysisContext context, ImmutableArray<IArgumentOperation> arguments,
            Scanner scanner, CompilationState state)
        {
            // Each argument is judged on its own; the order of the arguments does not matter.
            foreach (var argument in arguments)
            {
                // Without a value or a bound parameter there is neither a type nor a parameter
                // name to judge the argument by.
                if (argument.Value == null || argument.Parameter == null)
                    continue;

                // Tested before the string-type filter below, because actualValue is typed object
                // and would otherwise be skipped.
                if (scanner.IsActualValueParameter(argument.Parameter))
                {
                    // Stripping the implicit boxing conversion exposes the caller's own type:
                    // passing an int gives type int, which IsCultureSensitive accepts, where the
                    // converted operand would only show object.
                    var number = Scanner.StripImplicit(argument.Value);
                    // TryAdd lets only the first path to a location report it, whether that path
                    // is this callback, another exception's argument or the end pass.
                    if (scanner.IsCultureSensitive(number.Type) &&
                        state.Reported.TryAdd(number.Syntax.GetLocation(), default))
                    {
                        context.ReportDiagnostic(Diagnostic.Create(Nw020, number.Syntax.GetLocation(),
                            "the actualValue " + Scanner.Quote(number) + " (" + Scanner.Display(number.Type) +
                            "), which ArgumentOutOfRangeException appends to its text,"));
                    }
                    continue;
                }

                // Only string parameters carry text; an inner exception or a numeric error code is
                // not followed.
                if (argument.Parameter.Type.SpecialType != SpecialType.System_String)
                    continue;

                // This argument's text: what it formats with the current culture, and
                // the methods it reads the text of.
                var result = new ScanResult();
                // A fresh ScanResult per argument, so findings and edges of different arguments
                // never mix.
                scanner.Scan(argument.Value, result);

                // Findings in the argument itself use the direct descriptor.
                foreach (var finding in result.Findings)
                    if (state.Reported.TryAdd(finding.Location, default))
                        context.ReportDiagnostic(Diagnostic.Create(Nw020, finding.Location, finding.What));

                // Edges cannot be resolved here, since the callee's returns may not have been
                // scanned yet; they wait as roots for compilation end.
                foreach (var method in result.Edges)
                    state.Roots.TryAdd(method, default);
            }
        }

        static void OnReturn(OperationAnalysisContext context, Scanner scanner, CompilationState state)
        {
            var ret = (IReturnOperation)context.Operation;
            if (ret.ReturnedValue == null)
                return; // a void return

            // Null when the return belongs to a lambda, which is never recorded as a producer.
            var method = OwnerOf(ret, context.ContainingSymbol);
            // Only a string-typed return value can be text read by an exception argument; a
            // property getter qualifies through its string return type.
            if (method == null || method.ReturnType.SpecialType != SpecialType.System_String)
                return;

            var result = new ScanResult();
            scanner.Scan(ret.ReturnedValue, result);
            // A return with nothing to report and nothing to follow is dropped; a method with no
            // stored results simply ends the walk at compilation end.
            if (result.Findings.Count == 0 && result.Edges.Count == 0)
                return;

            // Keyed by the original definition so that calls on a generic instantiation, whose
            // edges also use OriginalDefinition, find it. A bag because each return statement of a
            // method is scanned separately, possibly concurrently.
            state.Producers.GetOrAdd(method.OriginalDefinition, _ => new ConcurrentBag<ScanResult>()).Add(result);
        }

        /// <summary>
        /// The method whose text a return gives: the nearest enclosing local function;
        /// none inside a lambda; otherwise the containing method, or a property's getter.
        /// </summary>
        static IMethodSymbol OwnerOf(IReturnOperation ret, ISymbol containingSymbol)
        {
            // The nearest lambda or local function between the return and the member body decides
            // the owner; a lambda inside a local function therefore still yields null.
            for (IOperation anc = ret.Parent; anc != null; anc = anc.Parent)
            {
                if (anc is IAnonymousFunctionOperation)
                    return null;
                if (anc is ILocalFunctionOperation localFunction)
                    return localFunction.Symbol;
            }

            // For accessor bodies the containing symbol is usually already the getter; the
            // property fallback covers a containing symbol that is the property itself.
            if (containingSymbol is IMethodSymbol method)
                return method;
            return (containingSymbol as IPropertySymbol)?.GetMethod;
        }

        /// <summary>
        /// Runs after every operation action, so Roots and Producers are complete; a method is only
        /// reported here if some root reaches it through producer edges.
        /// </summary>
        static void OnCompilationEnd(CompilationAnalysisContext context, CompilationState state)
        {
            // Transitive closure: a reached method reaches the methods its text reads.
            var work = new Queue<IMethodSymbol>(state.Roots.Keys);
            // Each method is expanded once, so recursive or mutually calling text builders
            // terminate.
            var visited = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
            while (work.Count > 0)
            {
                var method = work.Dequeue();
                // A method without producers contributes neither findings nor further edges, for
                // instance a string method whose returns all scanned empty.
                if (!visited.Add(method) || !state.Producers.TryGetValue(method, out var results))
                    continue;

                // The name shown as {1}, e.g. "Shape.Describe"; a local function's containing type
                // is its enclosing type, so it shows as that type's name followed by the local
                // function's name.
                var name = method.ContainingType == null
                    ? method.Name
                    : method.ContainingType.Name + "." + method.Name;
                foreach (var result in results)
                {
                    foreach (var finding in result.Findings)
                    {
                        // A location already reported directly, or through another root reached
                        // earlier, is not reported again.
                        if (state.Reported.TryAdd(finding.Location, default))
                            context.ReportDiagnostic(Diagnostic.Create(Nw020Reached, finding.Location, finding.What, name));
                    }

                    foreach (var callee in result.Edges)
                        work.Enqueue(callee);
                }
            }
        }

        /// <summary>One interpolation hole or argument formatted with the current culture.</summary>
        readonly struct Finding
        {
            /// <summary>
            /// Also the deduplication key in CompilationState.Reported.
            /// </summary>
            public readonly Location Location;
            /// <summary>
            /// The subject phrase filling {0} of either message format.
            /// </summary>
            public readonly string What;
            public Finding(Location location, string what) { Location = location; What = what; }
        }

        /// <summary>
        /// What a piece of text formats with the current culture (<see cref="Findings"/>)
        /// and which methods run to compose it (<see cref="Edges"/>: calls and ToString
        /// the composition reaches).
        /// </summary>
        sealed class ScanResult
        {
            /// <summary>
            /// May hold several findings for the same location when a write is scanned more than
            /// once; the Reported set absorbs them.
            /// </summary>
            public readonly List<Finding> Findings = new List<Finding>();
            /// <summary>
            /// May hold duplicates; the visited set of the compilation-end walk expands each method
            /// only once.
            /// </summary>
            public readonly List<IMethodSymbol> Edges = new List<IMethodSymbol>();
        }

        sealed class CompilationState
        {
            /// <summary>
            /// Used as a concurrent set: the byte values are never read.
            /// </summary>
            public readonly ConcurrentDictionary<IMethodSymbol, byte> Roots =
                new ConcurrentDictionary<IMethodSymbol, byte>(SymbolEqualityComparer.Default);
            /// <summary>
            /// Each method maps to the scan results of all its recorded return statements.
            /// </summary>
            public readonly ConcurrentDictionary<IMethodSymbol, ConcurrentBag<ScanResult>> Producers =
                new ConcurrentDictionary<IMethodSymbol, ConcurrentBag<ScanResult>>(SymbolEqualityComparer.Default);
            /// <summary>
            /// Keyed by location, so one span gets at most one NDW020 diagnostic whichever
            /// descriptor would report it.
            /// </summary>
            public readonly ConcurrentDictionary<Location, byte> Reported = new ConcurrentDictionary<Location, byte>();
        }

        sealed class Scanner
        {
            /// <summary>
            /// Caches the local-write index of each operation tree, keyed weakly by the tree's
            /// root, so a body is indexed once however many locals of it are followed, and entries
            /// go away with the tree.
            /// </summary>
            readonly ConditionalWeakTable<IOperation, LocalWrites> _localWrites =
                new ConditionalWeakTable<IOperation, LocalWrites>();

            /// <summary>
            /// Never null: Create refuses to build a Scanner without it.
            /// </summary>
            readonly INamedTypeSymbol _exception;
            readonly INamedTypeSymbol _argumentOutOfRange;
            readonly INamedTypeSymbol _formatProvider;
            readonly INamedTypeSymbol _formattable;
            readonly INamedTypeSymbol _convertible;
            readonly INamedTypeSymbol _formattableString;
            readonly INamedTypeSymbol _stringBuilder;
            readonly INamedTypeSymbol _convert;
            readonly INamedTypeSymbol _guid;
            readonly INamedTypeSymbol _version;

            Scanner(Compilation compilation, INamedTypeSymbol exception)
            {
                _exception = exception;
                // Each of these lookups yields null when the compilation lacks or cannot resolve
                // the type; Is then matches nothing, which switches off the check that needs the
                // type.
                _argumentOutOfRange = compilation.GetTypeByMetadataName("System.ArgumentOutOfRangeException");
                _formatProvider = compilation.GetTypeByMetadataName("System.IFormatProvider");
                _formattable = compilation.GetTypeByMetadataName("System.IFormattable");
                _convertible = compilation.GetTypeByMetadataName("System.IConvertible");
                _formattableString = compilation.GetTypeByMetadataName("System.FormattableString");
                _stringBuilder = compilation.GetTypeByMetadataName("System.Text.StringBuilder");
                _convert = compilation.GetTypeByMetadataName("System.Convert");
                _guid = compilation.GetTypeByMetadataName("System.Guid");
                _version = compilation.GetTypeByMetadataName("System.Version");
            }

            public static Scanner Create(Compilation compilation)
            {
                // Null makes Initialize register no actions at all for the compilation.
                var exception = compilation.GetTypeByMetadataName("System.Exception");
                return exception == null ? null : new Scanner(compilation, exception);
            }

            public bool IsException(ITypeSymbol type)
            {
                // A type that is not a named type, such as a type parameter, yields null here and
                // is not treated as an exception.
                for (INamedTypeSymbol t = type as INamedTypeSymbol; t != null; t = t.BaseType)
                {
                    if (SymbolEqualityComparer.Default.Equals(t, _exception))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// ArgumentOutOfRangeException's <c>actualValue</c>: its Message appends it
            /// with the current culture.
            /// </summary>
            public bool IsActualValueParameter(IParameterSymbol parameter)
            {
                // Matched by name, object type and constructor kind, so every constructor overload
                // with such a parameter counts, on the class itself or on a class derived from it.
                if (parameter.Name != "actualValue" || parameter.Type.SpecialType != SpecialType.System_Object ||
                    !(parameter.ContainingSymbol is IMethodSymbol method) ||
                    method.MethodKind != MethodKind.Constructor)
                    return false;

                // Walking the base chain also accepts classes derived from
                // ArgumentOutOfRangeException.
                for (var t = method.ContainingType; t != null; t = t.BaseType)
                {
                    if (Is(t, _argumentOutOfRange))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// A type interpolation or StringBuilder-style formatting renders with the
            /// current culture: a number, an <c>object</c>
            /// (<c>ToString()</c> may return any culture-dependent text), <c>dynamic</c>,
            /// <c>ValueType</c> (the runtime argument may be a number), or a type parameter
            /// unless a class constraint rules a number out. <c>char</c>, <c>bool</c>,
            /// <c>string</c> and enums are not: they have no culture-variant text.
            /// <c>IFormattable</c> and <c>IConvertible</c> instances are.
            /// </summary>
            public bool IsCultureSensitive(ITypeSymbol type)
            {
                // Unknown or unresolved types are never reported.
                if (type == null || type is IErrorTypeSymbol)
                    return false;
                if (type is IDynamicTypeSymbol)
                    return true;

                // A class constraint that is not culture-sensitive rules the parameter out: with
                // where T : Shape and Shape not formattable, T is not flagged. Interface
                // constraints and a bare class or struct constraint leave it flagged.
                if (type is ITypeParameterSymbol tp)
                {
                    foreach (var constraint in tp.ConstraintTypes)
                    {
                        if (constraint.TypeKind == TypeKind.Class && !IsCultureSensitive(constraint))
                            return false;
                    }
                    return true;
                }

                // An enum's text is its member name, which the culture does not change.
                if (type.TypeKind == TypeKind.Enum)
                    return false;

                // Object and ValueType are flagged because the runtime value behind them may be a
                // number.
                switch (type.SpecialType)
                {
                    case SpecialType.System_Object:
                    case SpecialType.System_ValueType:
                        return true;
                    case SpecialType.System_Enum:
                    case SpecialType.System_Boolean:
                    case SpecialType.System_Char:
                    case SpecialType.System_String:
                        return false;
                }

                // Nullable<T>: its value's type decides.
                if (type is INamedTypeSymbol nullable &&
                    nullable.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T)
                    return IsCultureSensitive(nullable.TypeArguments[0]);

                // Fixed-format id types.
                if (Is(type, _guid) || Is(type, _version))
                    return false;
                // Covers a value whose declared type is the interface itself.
                if (Is(type, _formattable) || Is(type, _convertible))
                    return true;

                // Only IFormattable is looked for among implemented interfaces, e.g. on int,
                // double or a user struct; IConvertible counts only as the declared type itself.
                foreach (var interfaceType in type.AllInterfaces)
                {
                    if (Is(interfaceType, _formattable))
                        return true;
                }
                return false;
            }

            /// <summary>Walks a message-producing operation and what it reads.</summary>
            public void Scan(IOperation root, ScanResult result)
            {
                // An explicit stack walks the tree depth-first without recursion; a parent is
                // handled before its children are pushed.
                var stack = new Stack<IOperation>();
                // Filled when a provider-taking handler or a FormattableString conversion is
                // visited; because the parent is handled before its children are pushed, the mark
                // is in place when the interpolated string itself is popped.
                var chosenCulture = new HashSet<IOperation>();
                // Each local is expanded at most once per scan, so msg = msg + x does not loop.
                var followed = new HashSet<ILocalSymbol>(SymbolEqualityComparer.Default);

                stack.Push(root);
                while (stack.Count > 0)
                {
                    var operation = stack.Pop();
                    if (operation == null)
                        continue;

                    switch (operation)
                    {
                        // The root is exempt so that a constructor argument that is itself the
                        // scanned value is still walked.
                        case IObjectCreationOperation creation when operation != root:
                            // An exception inside a message is not built from this text:
                            // the constructors are scanned where the throw appears.
                            if (IsException(creation.Type))
                                continue;
                            break;

                        case IInterpolatedStringHandlerCreationOperation handler:
                            // A handler built with a provider chose its culture.
                            if (!HandlerTakesProvider(handler))
                                break;
                            MarkChosen(handler.Content, chosenCulture);
                            break;

                        case IConversionOperation conversion:
                            // An interpolated string to FormattableString: the culture
                            // rides with it.
                            if (Is(conversion.Type, _formattableString) || Is(conversion.Type, _formattable))
                                MarkChosen(conversion.Operand, chosenCulture);
                            break;

                        // An interpolated string not marked as having chosen its culture has its
                        // holes checked.
                        case IInterpolatedStringOperation interpolated:
                            if (!chosenCulture.Contains(interpolated))
                                CheckHoles(interpolated, result);
                            break;

                        // Children are pushed too, so a chain is checked link by link: in "a" + x
                        // + y the outer addition checks "a" + x (a string, skipped) and y, the
                        // inner one checks "a" and x.
                        case IBinaryOperation binary when binary.OperatorKind == BinaryOperatorKind.Add &&
                            binary.Type?.SpecialType == SpecialType.System_String:
                            CheckFormattedOperand(binary.LeftOperand, "the + operand", result);
                            CheckFormattedOperand(binary.RightOperand, "the + operand", result);
                            break;

                        // The compound assignment's Value is the appended operand; the target
                        // local is followed separately when referenced.
                        case ICompoundAssignmentOperation plusEquals when plusEquals.OperatorKind == BinaryOperatorKind.Add &&
                            plusEquals.Type?.SpecialType == SpecialType.System_String:
                            CheckFormattedOperand(plusEquals.Value, "the += operand", result);
                            break;

                        case IInvocationOperation invocation:
                            CheckInvocation(invocation, result);
                            break;

                        // A source getter of a string property becomes an edge; OnReturn records
                        // its returns under the getter symbol.
                        case IPropertyReferenceOperation property when property.Type?.SpecialType == SpecialType.System_String:
                            var getter = property.Property.GetMethod;
                            if (getter != null && IsInSource(getter))
                                result.Edges.Add(getter.OriginalDefinition);
                            break;

                        case ILocalReferenceOperation reference:
                            // `string msg = $"…";` two statements above the throw.
                            if (IsFollowedLocalType(reference.Local.Type) && followed.Add(reference.Local))
                                PushLocalWrites(reference, stack);
                            break;
                    }

                    // Every operation not skipped by continue has its children walked, so call
                    // arguments and nested expressions are scanned too.
                    foreach (var child in operation.ChildOperations)
                        stack.Push(child);
                }
            }

            /// <summary>The interpolated strings whose culture was chosen.</summary>
            static void MarkChosen(IOperation content, HashSet<IOperation> chosenCulture)
            {
                // Interpolated strings joined with + form an addition tree; both halves are
                // marked, so $"a{x}" + $"b{y}" under one provider-taking handler counts as chosen.
                switch (content)
                {
                    case IInterpolatedStringOperation interpolated:
                        chosenCulture.Add(interpolated);
                        break;
                    case IInterpolatedStringAdditionOperation addition:
                        MarkChosen(addition.Left, chosenCulture);
                        MarkChosen(addition.Right, chosenCulture);
                        break;
                }
            }

            bool HandlerTakesProvider(IInterpolatedStringHandlerCreationOperation handler)
            {
                // True when the handler's constructor takes a provider parameter, as the handler
                // for string.Create(IFormatProvider, ...) does.
                return handler.HandlerCreation is IObjectCreationOperation creation &&
                    creation.Constructor != null &&
                    TakesProvider(creation.Constructor);
            }

            bool TakesProvider(IMethodSymbol method)
            {
                foreach (var parameter in method.Parameters)
                {
                    // A parameter typed as IFormatProvider or as a type implementing it, such as
                    // CultureInfo, counts as taking a provider.
                    if (Is(parameter.Type, _formatProvider) || Implements(parameter.Type, _formatProvider))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// The culture-variant holes of one interpolated string make one finding;
            /// the other holes reach their type's ToString.
            /// </summary>
            void CheckHoles(IInterpolatedStringOperation interpolated, ScanResult result)
            {
                // One finding per interpolated string: the first culture-sensitive hole names it
                // and the rest are counted.
                IOperation firstHole = null;
                var holes = 0;
                foreach (var part in interpolated.Parts)
                {
                    var value = HoleValue(part);
                    if (value == null)
                        continue;

                    if (IsCultureSensitive(value.Type))
                    {
                        firstHole ??= value;
                        holes++;
                    }
                    else
                    {
                        // A hole that is not culture-sensitive may still run a source ToString
                        // override that formats numbers, so that override becomes an edge.
                        AddToStringEdge(value.Type, result);
                    }
                }

                if (firstHole == null)
                    return;

                // E.g. three int holes {a}, {b} and {c} give "the interpolation {a} (int) and 2
                // more"; a single hole adds nothing.
                var more = holes <= 1 ? "" : " and " + (holes - 1) + " more";
                // Located at the whole interpolated string, not at the hole.
                result.Findings.Add(new Finding(interpolated.Syntax.GetLocation(),
                    "the interpolation {" + Quote(firstHole) + "} (" + Display(firstHole.Type) + ")" + more));
            }

            /// <summary>An interpolation hole's expression, plain or appended to a handler.</summary>
            static IOperation HoleValue(IInterpolatedStringContentOperation part)
            {
                switch (part)
                {
                    // A hole written directly in an interpolated string.
                    case IInterpolationOperation hole:
                        return StripImplicit(hole.Expression);
                    // When the string is lowered to handler calls, a hole is an AppendFormatted
                    // call whose first argument is the value; AppendLiteral and literal text parts
                    // yield null.
                    case IInterpolatedStringAppendOperation append when append.Kind == OperationKind.InterpolatedStringAppendFormatted &&
                        append.AppendCall is IInvocationOperation call && call.Arguments.Length > 0:
                        return StripImplicit(call.Arguments[0].Value);
                }
                return null;
            }

            void CheckFormattedOperand(IOperation operand, string role, ScanResult result)
            {
                // Stripping the implicit conversion exposes the operand's own type: in "n=" + 5
                // the operand 5 is judged as int, not as the object it is converted to.
                var value = StripImplicit(operand);
                // Strings and typeless operands such as a null literal add no culture-dependent
                // text.
                if (value?.Type == null || value.Type.SpecialType == SpecialType.System_String)
                    return;

                if (IsCultureSensitive(value.Type))
                {
                    result.Findings.Add(new Finding(value.Syntax.GetLocation(),
                        role + " " + Quote(value) + " (" + Display(value.Type) + ")"));
                }
                else
                {
                    AddToStringEdge(value.Type, result);
                }
            }

            void CheckInvocation(IInvocationOperation invocation, ScanResult result)
            {
                var method = invocation.TargetMethod;
                var type = method.ContainingType;

                // Any instance ToString without a provider parameter is tested, so
                // d.ToString("F2") is flagged while d.ToString(CultureInfo.InvariantCulture) is
                // not.
                if (method.Name == "ToString" && !method.IsStatic && invocation.Instance != null && !TakesProvider(method))
                {
                    var receiver = StripImplicit(invocation.Instance);
                    // The receiver's type decides: a Guid or enum receiver is not flagged.
                    if (IsCultureSensitive(receiver.Type))
                        result.Findings.Add(new Finding(invocation.Syntax.GetLocation(),
                            "'" + Quote(invocation) + "' (" + Display(receiver.Type) + ") without a format provider"));
                }
                else if (type?.SpecialType == SpecialType.System_String && method.IsStatic)
                {
                    // The provider-taking overloads are excluded; skip: 1 passes over the format
                    // string.
                    if (method.Name == "Format" && !TakesProvider(method))
                    {
                        FlagFormattedArguments(invocation, skip: 1, "string.Format", result);
                    }
                    else if (method.Name == "Join" || method.Name == "Concat")
                    {
                        // Join skips its separator; Concat has none.
                        FlagJoinedValues(invocation, skip: method.Name == "Join" ? 1 : 0, "string." + method.Name, result);
                    }
                }
                else if (Is(type, _convert) && method.Name == "ToString" && !TakesProvider(method) &&
                    invocation.Arguments.Length == 1 &&
                    IsCultureSensitive(StripImplicit(invocation.Arguments[0].Value).Type))
                {
                    var value = StripImplicit(invocation.Arguments[0].Value);
                    result.Findings.Add(new Finding(invocation.Syntax.GetLocation(),
                        "'" + Quote(invocation) + "' (" + Display(value.Type) + ") without a format provider"));
                }
                else if (Is(type, _stringBuilder))
                {
                    CheckStringBuilderCall(invocation, result);
                }

                // The methods the text reads: a string-returning call's returns and
                // transitively the ToString overrides it formats into its composition.
                if (method.ReturnType.SpecialType == SpecialType.System_String && IsInSource(method))
                    result.Edges.Add(method.OriginalDefinition);
            }

            void CheckStringBuilderCall(IInvocationOperation invocation, ScanResult result)
            {
                var method = invocation.TargetMethod;
                switch (method.Name)
                {
                    // Append(value) and Insert(index, value) both carry the value as the last
                    // argument.
                    case "Append" when method.Parameters.Length == 1 && invocation.Arguments.Length == 1:
                    case "Insert" when method.Parameters.Length == 2 && invocation.Arguments.Length == 2:
                        var argument = invocation.Arguments[invocation.Arguments.Length - 1];
                        var value = StripImplicit(argument.Value);
                        // The chosen overload must also take a culture-sensitive parameter:
                        // sb.Append(count) with an int binds Append(int) and is flagged, while
                        // Append(char), Append(bool) and Append(string) are not.
                        if (argument.Parameter != null &&
                            IsCultureSensitive(argument.Parameter.Type) && IsCultureSensitive(value.Type))
                        {
                            result.Findings.Add(new Finding(invocation.Syntax.GetLocation(),
                                "'" + Quote(invocation) + "' (" + Display(value.Type) + ")"));
                        }
                        else if (value.Type != null && value.Type.SpecialType != SpecialType.System_String)
                        {
                            AddToStringEdge(value.Type, result);
                        }
                        break;

                    // Only the overloads without a provider parameter; skip: 1 passes over the
                    // format string.
                    case "AppendFormat" when !TakesProvider(method):
                        FlagFormattedArguments(invocation, skip: 1, "StringBuilder.AppendFormat", result);
                        break;

                    case "AppendJoin":
                        FlagJoinedValues(invocation, skip: 1, "StringBuilder.AppendJoin", result);
                        break;
                }
            }

            /// <summary>
            /// One finding per call: the loop stops at the first culture-sensitive value, e.g.
            /// string.Format("{0} {1}", name, count) with an int count names count.
            /// </summary>
            void FlagFormattedArguments(IInvocationOperation invocation, int skip, string name, ScanResult result)
            {
                // A params object[] at the call site is one element node per argument; a
                // pre-built object[] is one value.
                foreach (var value in ValuesOf(invocation, skip))
                {
                    if (IsCultureSensitive(value.Type))
                    {
                        result.Findings.Add(new Finding(invocation.Syntax.GetLocation(),
                            name + " over " + Quote(value) + " (" + Display(value.Type) + ") without a format provider"));
                        return;
                    }
                }
            }

            void FlagJoinedValues(IInvocationOperation invocation, int skip, string name, ScanResult result)
            {
                // string.Join<T>(sep, values): the type argument decides; otherwise an
                // array's element type, or the value's own type.
                var method = invocation.TargetMethod;
                ITypeSymbol elementType = null;
                // For a generic overload such as Join<T>(separator, values) the single type
                // argument is the element type.
                if (method.IsGenericMethod && method.TypeArguments.Length == 1)
                {
                    elementType = method.TypeArguments[0];
                }
                else
                {
                    foreach (var value in ValuesOf(invocation, skip))
                    {
                        var candidate = value;
                        // Unwraps conversions of arrays, e.g. a Shape[] handed over as object[],
                        // so the array's own element type is judged.
                        while (candidate is IConversionOperation conversion && conversion.Operand?.Type is IArrayTypeSymbol)
                            candidate = conversion.Operand;
                        // A non-array value, such as one params element, is judged by its own
                        // type: in string.Join(", ", label, ratio) with a double ratio the finding
                        // reads "string.Join over double".
                        var candidateElementType = (candidate.Type as IArrayTypeSymbol)?.ElementType ?? value.Type;
                        if (IsCultureSensitive(candidateElementType))
                        {
                            elementType = candidateElementType;
                            break;
                        }
                    }
                }

                // Null when no value was culture-sensitive, in which case nothing is reported.
                if (elementType != null && IsCultureSensitive(elementType))
                {
                    result.Findings.Add(new Finding(invocation.Syntax.GetLocation(),
                        name + " over " + Display(elementType)));
                }
            }

            /// <summary>
            /// The values passed to a method from position <paramref name="skip"/> on,
            /// the elements of a params array written at the call site one by one.
            /// </summary>
            static IEnumerable<IOperation> ValuesOf(IInvocationOperation invocation, int skip)
            {
                // Arguments before skip, such as a format string or a separator, are not yielded.
                for (var position = skip; position < invocation.Arguments.Length; position++)
                {
                    var argument = invocation.Arguments[position];
                    // Params arguments written one by one appear as an array creation with an
                    // initializer; each element is yielded, and an empty params list yields
                    // nothing.
                    if (argument.ArgumentKind == ArgumentKind.ParamArray &&
                        argument.Value is IArrayCreationOperation creation && creation.Initializer != null)
                    {
                        foreach (var element in creation.Initializer.ElementValues)
                        {
                            yield return StripImplicit(element);
                        }
                    }
                    else if (argument.Value != null)
                    {
                        yield return StripImplicit(argument.Value);
                    }
                }
            }

            /// <summary>
            /// <c>string msg = $"…";</c> then <c>throw new ArgumentException(msg)</c>:
            /// the initializer, the assignment expressions, and the StringBuilder
            /// appends to the local in the same body.
            /// </summary>
            void PushLocalWrites(ILocalReferenceOperation reference, Stack<IOperation> stack)
            {
                // Climbs to the root of the operation tree, which serves as the cache key shared
                // by every reference in the same body.
                IOperation root = reference;
                while (root.Parent != null)
                    root = root.Parent;

                // The index is built on first use and reused for later references in the same
                // tree.
                var writes = _localWrites.GetValue(root, BuildLocalWrites);
                if (writes.TryGetValue(reference.Local, out var found))
                {
                    // The writes go onto the caller's stack, so they are scanned with the same
                    // chosen-culture marks and followed locals as the referencing expression.
                    foreach (var write in found)
                        stack.Push(write);
                }
            }

            LocalWrites BuildLocalWrites(IOperation body)
            {
                var writes = new LocalWrites();
                // Descendants include nested lambdas and local functions, so their writes to a
                // local count as well.
                foreach (var operation in body.Descendants())
                {
                    switch (operation)
                    {
                        case IVariableDeclaratorOperation declarator when IsFollowedLocalType(declarator.Symbol.Type):
                            // The initializer may sit on the declarator or on its enclosing
                            // declaration.
                            var initializer = declarator.Initializer ??
                                (declarator.Parent as IVariableDeclarationOperation)?.Initializer;
                            if (initializer?.Value != null)
                                writes.Add(declarator.Symbol, initializer.Value);
                            break;

                        case ISimpleAssignmentOperation assignment
                            when assignment.Target is ILocalReferenceOperation target && IsFollowedLocalType(target.Local.Type):
                            writes.Add(target.Local, assignment.Value);
                            break;

                        case ICompoundAssignmentOperation compound
                            when compound.Target is ILocalReferenceOperation target && IsFollowedLocalType(target.Local.Type):
                            writes.Add(target.Local, compound);
                            break;

                        case IInvocationOperation invocation when Is(invocation.TargetMethod.ContainingType, _stringBuilder):
                            // The receiver chains: `new StringBuilder().Append(x).Append(y)`.
                            if (ChainReceiver(invocation) is ILocalReferenceOperation receiver)
                                writes.Add(receiver.Local, invocation);
                            break;
                    }
                }
                return writes;
            }

            static IOperation ChainReceiver(IInvocationOperation call)
            {
                // Follows the instance through each chained call down to its start; for a static
                // call the instance is null and null is returned.
                var instance = StripImplicit(call.Instance);
                while (instance is IInvocationOperation invocation && invocation.Instance != null)
                    instance = StripImplicit(invocation.Instance);
                return instance;
            }

            bool IsFollowedLocalType(ITypeSymbol type)
            {
                // A null type is not followed.
                return type?.SpecialType == SpecialType.System_String || Is(type, _stringBuilder);
            }

            /// <summary>
            /// An argument whose type is not a culture-variant value's: a concrete type's
            /// <c>ToString</c> override may format embedded values with the current
            /// culture, and reaching it is reaching those ToStrings. (Declared
            /// <c>ToString</c> on <c>object</c>/<c>ValueType</c> says nothing; a
            /// culture-variant value handed over whole is decided above.)
            /// </summary>
            static void AddToStringEdge(ITypeSymbol type, ScanResult result)
            {
                // The walk stops at the nearest type declaring a parameterless ToString override:
                // for Square derived from Shape, which overrides ToString, Shape.ToString is
                // added. An override found only in metadata adds nothing but still ends the
                // search.
                for (INamedTypeSymbol t = type as INamedTypeSymbol; t != null; t = t.BaseType)
                {
                    foreach (var member in t.GetMembers("ToString"))
                    {
                        if (member is IMethodSymbol method && method.Parameters.Length == 0 && method.IsOverride)
                        {
                            if (IsInSource(method))
                                result.Edges.Add(method.OriginalDefinition);
                            return; // the nearest ToString override ends the search
                        }
                    }
                }
            }

            /// <summary>
            /// Only source methods can have producers, so metadata methods are never edges.
            /// </summary>
            static bool IsInSource(IMethodSymbol method)
            {
                foreach (var location in method.OriginalDefinition.Locations)
                {
                    if (location.IsInSource)
                        return true;
                }
                return false;
            }

            internal static IOperation StripImplicit(IOperation operation)
            {
                // Explicit casts are kept; only compiler-inserted conversions such as boxing or
                // numeric widening are removed. A null operation is returned as null.
                while (operation is IConversionOperation conversion && conversion.IsImplicit)
                    operation = conversion.Operand;
                return operation;
            }

            static bool Implements(ITypeSymbol type, INamedTypeSymbol interfaceType)
            {
                if (type == null || interfaceType == null)
                    return false;
                // AllInterfaces also lists interfaces inherited through base types and other
                // interfaces.
                foreach (var implemented in type.AllInterfaces)
                {
                    if (SymbolEqualityComparer.Default.Equals(implemented, interfaceType))
                        return true;
                }
                return false;
            }

            static bool Is(ITypeSymbol type, INamedTypeSymbol known)
            {
                // A null known type never matches, so a missing well-known type disables the check
                // that uses it.
                return known != null && SymbolEqualityComparer.Default.Equals(type, known);
            }

            // A quote is the operation's own text on one line, at most 48 characters.
            const int QuoteCap = 48;

            internal static string Quote(IOperation operation)
            {
                var text = operation.Syntax.ToString();
                // A member binding inside a conditional access has syntax beginning with a dot,
                // such as .ToString(); the parent gives the readable x?.ToString().
                if (text.StartsWith(".", StringComparison.Ordinal) && operation.Syntax.Parent != null)
                    text = operation.Syntax.Parent.ToString();
                text = text.Replace("\r", " ").Replace("\n", " ");
                // A 60-character text becomes its first 47 characters plus an ellipsis, 48
                // characters in all.
                return text.Length <= QuoteCap ? text : text.Substring(0, QuoteCap - 1) + "…";
            }

            internal static string Display(ITypeSymbol type)
            {
                // Minimally qualified, e.g. int or double?; a missing type shows as ?.
                return type?.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat) ?? "?";
            }

            /// <summary>The writes to each followed local of one body, keyed by local symbol.</summary>
            sealed class LocalWrites : Dictionary<ILocalSymbol, List<IOperation>>
            {
                /// <summary>
                /// Keyed with the symbol comparer so that different references to the same local
                /// find one entry.
                /// </summary>
                public LocalWrites() : base(SymbolEqualityComparer.Default) { }

                /// <summary>
                /// An overload beside the inherited Add: it appends one write, creating the list on
                /// the local's first write.
                /// </summary>
                public void Add(ILocalSymbol local, IOperation write)
                {
                    if (!TryGetValue(local, out var list))
                        this[local] = list = new List<IOperation>();
                    list.Add(write);
                }
            }
        }
    }
}
