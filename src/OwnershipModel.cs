using Microsoft.CodeAnalysis;

namespace NumSharp.Build.Analyzer
{
    /// <summary>
    /// The ownership model that buffer-writing rules consult before acting on an operation.
    /// No rule of this assembly consults it yet, so it holds no rules of its own.
    /// </summary>
    internal sealed class OwnershipModel
    {
        public OwnershipModel(KnownTypes known, Compilation compilation, NumSharpNameIndex names)
        {
        }
    }
}
