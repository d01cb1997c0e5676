/*
 * Runs a compiled script against a context object and turns its result, or any failure, into an
 * ExecutionOutcome. Run compiles and invokes the script, then serializes the result to JSON
 * through a size-capped stream while the script's load context is still alive. Compile errors,
 * runtime exceptions and serialization failures each map to a distinct outcome.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text.Json;
using App.Text;
using Torvilor.Desktop;

namespace Torvilor.Execution
{
    /// <summary>
    /// Owns a script's load context and entry method; Dispose unloads the context, so the method
    /// must not be invoked after it.
    /// </summary>
    public sealed class CompiledScript : IDisposable
    {
        private AssemblyLoadContext? _context;
        private MethodInfo? _method;

        public CompiledScript(AssemblyLoadContext loadContext, MethodInfo method)
        {
            _context = loadContext;
            _method = method;
        }

        public object? Invoke(object context)
        {
            try
            {
                object? result = _method!.Invoke(null, new object?[] { context });
                // Task results, and results whose type's full name starts with a fixed prefix, are
                // rejected; Run reports this as a runtime failure, because the throw happens
                // outside its serialization try.
                if (result is System.Threading.Tasks.Task || result?.GetType().FullName?.StartsWith(StringTable.GetText17(), StringComparison.Ordinal) == true)
                    throw new InvalidOperationException(StringTable.GetText18());
                return result;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Rethrows the script's own exception with its original stack; the following throw
                // is never reached and only satisfies the compiler.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw;
            }
        }

        public void Dispose()
        {
            _method = null;
            _context!.Unload();
        }
    }

    public sealed class ScriptRunner
    {
        private readonly ScriptCompiler _compiler;
        public ScriptRunner(ScriptCompiler compiler) => _compiler = compiler;

        public ExecutionOutcome Run(string code, object context)
        {
            try
            {
                // The using keeps the load context alive until serialization ends, so the result's
                // types stay loaded while they are being read.
                using var script = _compiler.Compile(code);
                object? result = script.Invoke(context);
                try
                {
                    using var stream = new LimitedMemoryStream();
                    // Copies the shared protocol options and caps nesting at 32 levels, so deeper
                    // or cyclic graphs fail with a JsonException.
                    JsonSerializerOptions serializerOptions = new JsonSerializerOptions(Protocol.Json)
                    {
                        MaxDepth = 32
                    };
                    // Serializing by runtime type includes members of derived types; a null result
                    // is written as JSON null.
                    JsonSerializer.Serialize(stream, result, result?.GetType() ?? typeof(object), serializerOptions);
                    using var document = JsonDocument.Parse(stream.ToArray());
                    // Clone keeps the root element usable after the document is disposed at the
                    // end of this scope.
                    return new ExecutionOutcome(StringTable.GetText19(), document.RootElement.Clone(), null, null);
                }
                catch (Exception ex) when (ex is JsonException || ex is NotSupportedException || ex is InvalidOperationException || ex is ScriptSizeExceededException)
                {
                    // Size overruns and serializer errors all produce the same fixed failure
                    // outcome.
                    return ExecutionOutcome.Failed(StringTable.GetText20(), StringTable.GetText21());
                }
            }
            catch (CompilationFailure cf)
            {
                return new ExecutionOutcome(StringTable.GetText22(), null, null, cf.Diagnostics);
            }
            catch (Exception ex)
            {
                // Messages are cut to 4000 characters; the exception type name is prefixed through
                // a separator.
                return ExecutionOutcome.Failed(StringTable.GetText23(), ex.GetType().Name + StringTable.GetText24() + ex.Message.Substring(0, Math.Min(ex.Message.Length, 4000)));
            }
        }

        private sealed class ScriptSizeExceededException : Exception
        {
        }

        /// <summary>
        /// Memory stream that refuses any write which would take its length past
        /// RevitProtocol.MaxResultBytes.
        /// </summary>
        private sealed class LimitedMemoryStream : MemoryStream
        {
            public override void Write(byte[] buffer, int offset, int count) { Precharge(count); base.Write(buffer, offset, count); }
            public override void Write(ReadOnlySpan<byte> buffer) { Precharge(buffer.Length); base.Write(buffer); }
            public override void WriteByte(byte value) { Precharge(1); base.WriteByte(value); }
            private void Precharge(int bytes)
            {
                // The check runs before writing, so with a limit of 1000 and a Length of 990, a
                // 20-byte write throws and no bytes are added.
                if (Length + bytes > RevitProtocol.MaxResultBytes)
                    throw new ScriptSizeExceededException();
            }
        }
    }
}
