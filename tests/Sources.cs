/*
 * Builds in-memory C# compilations for the analyzer tests against the running runtime's System
 * assemblies plus any given references. Library compiles source into an emitted image and returns
 * a reference to it, which is how the stub NumSharp library is made. The public Compile overloads
 * produce a compilation named User and fail the test on any compile error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace NumSharp.Build.Analyzer.Tests
{
    /// <summary>Small compilations built in memory, as the compiler hands them to the rules.</summary>
    internal static class Sources
    {
        /// <summary>
        /// The host's trusted platform list is a single string of assembly paths joined by the path
        /// separator. Only System.* files and netstandard.dll are kept as framework references.
        /// </summary>
        private static readonly MetadataReference[] Framework =
            ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Where(p => Path.GetFileName(p).StartsWith("System.") || Path.GetFileName(p) == "netstandard.dll")
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToArray();

        /// <summary>A tiny library named NumSharp, with what the cases need of it.</summary>
        public static readonly MetadataReference NumSharp = Library("NumSharp", @"
namespace NumSharp
{
    public class NDArray { }
    public interface INDArrayCarrier { NDArray Array { get; } }
    public sealed class NDScopedAttribute : System.Attribute { }
    public abstract class Kernel { [NDScoped] public abstract void Run(); }
    public static class np { public static NDArray zeros(int n) => new NDArray(); }
}");

        public static MetadataReference Library(string name, string source, params MetadataReference[] references)
        {
            using var image = new MemoryStream();
            // This goes through the private overload, which does not check diagnostics itself; a
            // failed Emit is caught by the assertion below.
            var result = Compile(name, new[] { CSharpSyntaxTree.ParseText(source) }, references).Emit(image);
            // On failure, the compiler diagnostics become the assertion message.
            Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            // ToArray copies the bytes out, so the reference stays usable after the using disposes
            // the stream.
            return MetadataReference.CreateFromImage(image.ToArray());
        }

        /// <summary>A compilation of the given files, keyed by path, that compiles without errors.</summary>
        public static CSharpCompilation Compile(IEnumerable<SyntaxTree> trees, params MetadataReference[] references)
        {
            var compilation = Compile("User", trees, references);
            // Only errors fail the test; warnings are allowed, so sources with unused members
            // still compile.
            Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
            return compilation;
        }

        /// <summary>
        /// The file path gives diagnostic locations a file name in place of an empty one.
        /// </summary>
        public static CSharpCompilation Compile(string source, params MetadataReference[] references) =>
            Compile(new[] { CSharpSyntaxTree.ParseText(source, path: "User.cs") }, references);

        /// <summary>
        /// Library output needs no entry point, so the test sources can be plain classes.
        /// </summary>
        private static CSharpCompilation Compile(string name, IEnumerable<SyntaxTree> trees, MetadataReference[] references) =>
            CSharpCompilation.Create(name, trees, Framework.Concat(references),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
    }
}
