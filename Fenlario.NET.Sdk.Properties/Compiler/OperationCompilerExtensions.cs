/*
 * Wraps a declaration list in a LazyOperation. The definitions are enumerated and compiled into
 * one SequentialOperation only when its factory runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.Compiler;

internal static class OperationCompilerExtensions
{
    public static IOperation CompileSequenceLazy(this ICompiler<IOperation> compiler,
        IEnumerable<JsonNode> definitions)
    {
        return new LazyOperation(() => new SequentialOperation(compiler.CompileRange(definitions).ToArray()));
    }
}
