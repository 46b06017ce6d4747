using Microsoft.CodeAnalysis;

namespace NumSharp.Build.Analyzer
{
    /// <summary>
    /// The NumSharp types that the rules of one compilation look up, resolved once by
    /// metadata name.
    /// </summary>
    internal sealed class KnownTypes
    {
        private KnownTypes(Compilation compilation)
        {
            this.NDArray = compilation.GetTypeByMetadataName("NumSharp.NDArray");
            this.INDArrayCarrier = compilation.GetTypeByMetadataName("NumSharp.INDArrayCarrier");
            this.NumSharpAssembly = this.NDArray?.ContainingAssembly;
        }

        /// <summary>NumSharp.NDArray, or null when the compilation has none.</summary>
        public INamedTypeSymbol? NDArray { get; }

        /// <summary>NumSharp.INDArrayCarrier, or null when the compilation has none.</summary>
        public INamedTypeSymbol? INDArrayCarrier { get; }

        /// <summary>
        /// The assembly that holds NDArray: a referenced one, or the compilation's own when
        /// NumSharp itself is being built.
        /// </summary>
        public IAssemblySymbol? NumSharpAssembly { get; }

        public static KnownTypes Resolve(Compilation compilation) => new KnownTypes(compilation);
    }
}
