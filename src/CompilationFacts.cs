using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
namespace NumSharp.Build.Analyzer
{
    /// <summary>
    /// Build-scoped, read-only facts shared among all analyzers of one
    /// compilation.
    ///
    /// Cached in a ConditionalWeakTable keyed by the live Compilation object -
    /// no key object, no manual eviction, and entries collect with the
    /// compilation when the host drops it.
    /// </summary>
    internal sealed class CompilationFacts
    {
        private CompilationFacts(KnownTypes known, Compilation compilation)
        {
            this.Known = known;
            this.Names = new NumSharpNameIndex(compilation, known);
            this.Model = new OwnershipModel(known, compilation, this.Names);
            this.Generated = new GeneratedCodeFilter(compilation);
        }

        public KnownTypes Known { get; }

        public NumSharpNameIndex Names { get; }

        /// <summary>
        /// The ownership model that buffer-writing rules consult before acting on
        /// an operation.
        /// </summary>
        public OwnershipModel Model { get; }

        /// <summary>
        /// Decides whether a location lies in machine-generated code.
        /// </summary>
        public GeneratedCodeFilter Generated { get; }

        /// <summary>
        /// Returns cached facts for the compilation, building them on first use,
        /// or null when NumSharp is not part of the compilation.
        /// </summary>
        public static CompilationFacts Get(Compilation compilation) =>
            s_facts.GetValue(
                compilation ?? throw new ArgumentNullException(nameof(compilation)),
                c => new Lazy<CompilationFacts>(
                    delegate
                    {
                        KnownTypes known = KnownTypes.Resolve(c);
                        return known?.NDArray == null ? null : new CompilationFacts(known, c);
                    },
                    LazyThreadSafetyMode.ExecutionAndPublication)).Value;

        private static readonly ConditionalWeakTable<Compilation, Lazy<CompilationFacts>> s_facts =
            new ConditionalWeakTable<Compilation, Lazy<CompilationFacts>>();
    }

    /// <summary>
    /// Recognises code that was machine-written and must not be rewritten.
    ///
    /// A tree counts as generated when the "generated_code" editor setting says
    /// so, or, without that setting, when its file name follows a generated-file
    /// convention (*.Designer.cs, *.generated.cs, *.g.cs, *.g.i.cs,
    /// TemporaryGeneratedFile_*) or it begins with an auto-generated comment.
    ///
    /// Beyond whole trees, positions in hidden line regions and declarations
    /// carrying GeneratedCodeAttribute are treated as generated as well.
    /// </summary>
    internal sealed class GeneratedCodeFilter
    {
        public GeneratedCodeFilter(Compilation compilation)
        {
            this._compilation = compilation ?? throw new ArgumentNullException(nameof(compilation));
            this._generatedCodeAttribute =
                compilation.GetTypeByMetadataName("System.CodeDom.Compiler.GeneratedCodeAttribute");
        }

        public bool IsInGeneratedCode(Location location, AnalyzerOptions options, CancellationToken cancellationToken)
        {
            if (location == null || !location.IsInSource)
            {
                return false;
            }

            SyntaxTree tree = location.SourceTree;
            if (tree == null)
            {
                return false;
            }

            if (this.IsGeneratedTree(tree, options, cancellationToken))
            {
                return true;
            }

            if (IsHiddenPosition(tree, location.SourceSpan.Start, cancellationToken))
            {
                return true;
            }

            if (this._generatedCodeAttribute == null || !this.MentionsGeneratedCode(tree, cancellationToken))
            {
                return false;
            }

            return this.IsInsideGeneratedDeclaration(tree, location.SourceSpan, cancellationToken);
        }

        /// <summary>
        /// In a tree with hidden regions, a position inside a #line hidden region
        /// or before the first #line directive counts as generated.
        /// </summary>
        private static bool IsHiddenPosition(SyntaxTree tree, int position, CancellationToken cancellationToken)
        {
            if (!tree.HasHiddenRegions())
            {
                return false;
            }

            LineVisibility visibility = tree.GetLineVisibility(position, cancellationToken);
            return visibility == LineVisibility.Hidden || visibility == LineVisibility.BeforeFirstLineDirective;
        }

        private bool IsGeneratedTree(SyntaxTree tree, AnalyzerOptions options, CancellationToken cancellationToken)
        {
            if (this._generatedTrees.TryGetValue(tree, out bool cached))
            {
                return cached;
            }

            bool result;
            AnalyzerConfigOptionsProvider provider = options?.AnalyzerConfigOptionsProvider;
            if (provider != null &&
                provider.GetOptions(tree).TryGetValue("generated_code", out string setting) &&
                bool.TryParse(setting, out bool isGenerated))
            {
                result = isGenerated;
            }
            else
            {
                result = IsGeneratedFileName(tree.FilePath) || BeginsWithAutoGeneratedComment(tree, cancellationToken);
            }

            this._generatedTrees.TryAdd(tree, result);
            return result;
        }

        private static bool IsGeneratedFileName(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            string fileName = FileNameOf(filePath);
            if (fileName.StartsWith("TemporaryGeneratedFile_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            int extension = fileName.LastIndexOf('.');
            if (extension < 0 || extension == fileName.Length - 1)
            {
                return false;
            }

            string stem = fileName.Substring(0, extension);
            return stem.EndsWith(".designer", StringComparison.OrdinalIgnoreCase) ||
                   stem.EndsWith(".generated", StringComparison.OrdinalIgnoreCase) ||
                   stem.EndsWith(".g", StringComparison.OrdinalIgnoreCase) ||
                   stem.EndsWith(".g.i", StringComparison.OrdinalIgnoreCase);
        }

        private static string FileNameOf(string path)
        {
            int separator = Math.Max(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')), path.LastIndexOf(':'));
            return separator < 0 ? path : path.Substring(separator + 1);
        }

        private static bool BeginsWithAutoGeneratedComment(SyntaxTree tree, CancellationToken cancellationToken)
        {
            SyntaxNode root = tree.GetRoot(cancellationToken);
            if (!root.HasLeadingTrivia)
            {
                return false;
            }

            foreach (SyntaxTrivia trivia in root.GetLeadingTrivia())
            {
                if (trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) ||
                    trivia.IsKind(SyntaxKind.MultiLineCommentTrivia))
                {
                    string text = trivia.ToString();
                    foreach (string marker in AutoGeneratedMarkers)
                    {
                        if (text.IndexOf(marker, StringComparison.Ordinal) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static readonly string[] AutoGeneratedMarkers = { "<autogenerated", "<auto-generated" };

        /// <summary>
        /// A cheap text probe before any semantic work. GeneratedCodeAttribute must
        /// be spelled in some form in a file that carries it; the \u/\U checks
        /// cover escaped spellings of the name. A file that cannot contain one of
        /// these strings skips GetSemanticModel entirely.
        /// </summary>
        private bool MentionsGeneratedCode(SyntaxTree tree, CancellationToken cancellationToken)
        {
            if (this._mentionsGeneratedCode.TryGetValue(tree, out bool cached))
            {
                return cached;
            }

            string text = tree.GetText(cancellationToken).ToString();
            bool result = text.IndexOf("GeneratedCode", StringComparison.Ordinal) >= 0 ||
                          text.IndexOf("\\u", StringComparison.Ordinal) >= 0 ||
                          text.IndexOf("\\U", StringComparison.Ordinal) >= 0;
            this._mentionsGeneratedCode.TryAdd(tree, result);
            return result;
        }

        private bool IsInsideGeneratedDeclaration(SyntaxTree tree, TextSpan span, CancellationToken cancellationToken)
        {
            SemanticModel model = this._compilation.GetSemanticModel(tree);
            for (SyntaxNode node = tree.GetRoot(cancellationToken).FindNode(span, getInnermostNodeForTie: true);
                 node != null;
                 node = node.Parent)
            {
                if (node is BaseFieldDeclarationSyntax fieldDeclaration)
                {
                    foreach (VariableDeclaratorSyntax variable in fieldDeclaration.Declaration.Variables)
                    {
                        if (this.IsGeneratedByAttribute(model.GetDeclaredSymbol(variable, cancellationToken)))
                        {
                            return true;
                        }
                    }

                    continue;
                }

                if (node is VariableDeclaratorSyntax declarator && !(declarator.Parent?.Parent is BaseFieldDeclarationSyntax))
                {
                    continue;
                }

                if (node is VariableDeclaratorSyntax or BaseNamespaceDeclarationSyntax or BaseTypeDeclarationSyntax or
                    DelegateDeclarationSyntax or EnumMemberDeclarationSyntax or BasePropertyDeclarationSyntax or
                    AccessorDeclarationSyntax or BaseMethodDeclarationSyntax)
                {
                    if (this.IsGeneratedByAttribute(model.GetDeclaredSymbol(node, cancellationToken)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the symbol and its containing symbols, namespaces aside, looking
        /// for GeneratedCodeAttribute. A symbol declared in more than one place
        /// ends the walk as not generated.
        /// </summary>
        private bool IsGeneratedByAttribute(ISymbol symbol)
        {
            for (ISymbol current = symbol; current != null; current = current.ContainingSymbol)
            {
                if (current.Kind == SymbolKind.Namespace)
                {
                    continue;
                }

                if (current.DeclaringSyntaxReferences.Length > 1)
                {
                    return false;
                }

                foreach (AttributeData attribute in current.GetAttributes())
                {
                    if (SymbolEqualityComparer.Default.Equals(this._generatedCodeAttribute, attribute.AttributeClass))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private readonly Compilation _compilation;
        private readonly INamedTypeSymbol _generatedCodeAttribute;
        private readonly ConcurrentDictionary<SyntaxTree, bool> _generatedTrees = new ConcurrentDictionary<SyntaxTree, bool>();
        private readonly ConcurrentDictionary<SyntaxTree, bool> _mentionsGeneratedCode = new ConcurrentDictionary<SyntaxTree, bool>();
    }
}
