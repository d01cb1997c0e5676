/*
 * Compiles a user's C# script text into a collectible in-memory assembly and loads it so its entry
 * method can be called. Compile checks the code, parses it as a script, hoists its usings and type
 * and delegate declarations into a prefix, and blanks those spans in a character copy of the
 * source. The blanked source is then wrapped with the context type name and the preamble,
 * compiled, and loaded into a ScriptLoadContext. Metadata references are built once, on the first
 * compile, and reused for each later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using App.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvilor.Desktop;

namespace Torvilor.Execution
{
    /// <summary>
    /// Exception that carries the error diagnostics of a failed compile, for callers that report
    /// them line by line.
    /// </summary>
    public sealed class CompilationFailure : Exception
    {
        private readonly IReadOnlyList<CodeDiagnostic> _diags;
        public CompilationFailure(IReadOnlyList<CodeDiagnostic> diagnostics) : base(StringTable.GetText22()) => _diags = diagnostics;
        public IReadOnlyList<CodeDiagnostic> Diagnostics => _diags;
    }

    public sealed class ScriptCompiler
    {
        private readonly Type _contextType;
        private readonly string _preamble;
        private readonly string[] _imports;
        private readonly Assembly[] _assemblies;
        private readonly Lazy<IReadOnlyList<MetadataReference>> _refs;

        /// <summary>
        /// The context type's assembly is always added to the approved set, and duplicates are
        /// dropped, so the loader can resolve it even if the caller leaves it out.
        /// </summary>
        public ScriptCompiler(Type contextType, string preamble, string[] imports, params Assembly[] assemblies)
        {
            _contextType = contextType;
            _preamble = preamble;
            _imports = imports;
            _assemblies = assemblies.Append(contextType.Assembly).Distinct().ToArray();
            _refs = new Lazy<IReadOnlyList<MetadataReference>>(References);
        }

        public CompiledScript Compile(string code)
        {
            // Runs before any parsing, so any exception it throws leaves Compile before Roslyn
            // does any work.
            RevitProtocol.ValidateCode(code);
            // Script parsing lets top-level statements sit beside usings and type declarations,
            // which a regular compilation unit would not allow.
            var tree = CSharpSyntaxTree.ParseText(code, CSharpParseOptions.Default.WithKind(SourceCodeKind.Script), StringTable.GetText1());
            var root = (CompilationUnitSyntax)tree.GetRoot();
            // A mutable copy, so hoisted spans can be blanked without changing the length of the
            // source.
            var source = code.ToCharArray();
            var userCode = new System.Text.StringBuilder(StringTable.GetText2());
            foreach (var i in _imports)
            {
                userCode.Append(StringTable.GetText3()).Append(i).AppendLine(StringTable.GetText4());
            }
            foreach (var us in root.Usings)
            {
                // Roslyn lines are 0-based, so a using on the third line is recorded as 3.
                int line = us.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                userCode.AppendLine($"{StringTable.GetText5()}{line}{StringTable.GetText6()}").AppendLine(us.ToString()).AppendLine(StringTable.GetText7());
                // Blanking every character except CR and LF keeps each later statement on its
                // original line and at its original offset.
                for (int i = us.SpanStart; i < us.Span.End; i++)
                {
                    if (source[i] != '\n' && source[i] != '\r') source[i] = ' ';
                }
            }
            // Only type and delegate declarations are hoisted; method declarations and statements
            // stay in the executable region.
            foreach (var d in root.Members.Where(m => m is BaseTypeDeclarationSyntax || m is DelegateDeclarationSyntax))
            {
                int line = d.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                userCode.AppendLine($"{StringTable.GetText5()}{line}{StringTable.GetText6()}").AppendLine(d.ToString()).AppendLine(StringTable.GetText7());
                // Remove copied declarations from the executable statement region while keeping later offsets intact.
                for (int i = d.SpanStart; i < d.Span.End; i++)
                {
                    if (source[i] != '\n' && source[i] != '\r') source[i] = ' ';
                }
            }
            // Nested type names come back as Outer+Inner, and the '+' is changed to '.' so the
            // name is valid in C# source.
            string body = userCode + StringTable.GetText8()
                + _contextType.FullName!.Replace('+','.') + StringTable.GetText9() + _preamble + StringTable.GetText10() + new string(source) + StringTable.GetText11();

            // A fresh Guid in the assembly name keeps each compile's assembly name distinct from
            // the others.
            var compilation = CSharpCompilation.Create(StringTable.GetText12() + Guid.NewGuid().ToString(StringTable.GetText13()),
                new[] { CSharpSyntaxTree.ParseText(body, CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest), StringTable.GetText1()) },
                _refs.Value,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
            using var peStream = new MemoryStream();
            var result = compilation.Emit(peStream);
            if (!result.Success)
            {
                // Limit return size rather than letting a pathological compiler error amplify memory use.
                throw new CompilationFailure(result.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Take(50)
                    .Select(d => {
                        // The mapped span honours line-number text in the generated source, and +1
                        // turns Roslyn's 0-based line and column into 1-based ones.
                        var l = d.Location.GetMappedLineSpan().StartLinePosition;
                        string m = d.GetMessage();
                        return new CodeDiagnostic(d.Id, m.Substring(0, Math.Min(m.Length, 2000)), l.Line + 1, l.Character + 1);
                    })
                    .ToArray());
            }
            // The stream is rewound after Emit so the loader reads the image from its first byte.
            peStream.Position = 0;
            // Each compile gets its own collectible context; on success it passes to the returned
            // CompiledScript, and on any failure here it is unloaded.
            var loadContext = new ScriptLoadContext(_assemblies);
            try
            {
                Assembly asm = loadContext.LoadFromStream(peStream);
                // If the type or method is missing, the null-forgiving operators let a
                // NullReferenceException reach the catch, which unloads the context.
                MethodInfo method = asm.GetType(StringTable.GetText14())!.GetMethod(StringTable.GetText15())!;
                return new CompiledScript(loadContext, method);
            }
            catch
            {
                loadContext.Unload();
                throw;
            }
        }

        /// <summary>
        /// Builds one reference per simple assembly name from a path list in AppContext data, split
        /// on the platform path separator, with empty entries dropped.
        /// </summary>
        private IReadOnlyList<MetadataReference> References()
        {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in ((string?)AppContext.GetData(StringTable.GetText16()) ?? StringTable.GetText1()).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                paths[Path.GetFileNameWithoutExtension(p)] = p;
            }
            // Configured assemblies and the core library are written after the path list, so for a
            // name in both, the loaded assembly's Location replaces the listed path.
            foreach (var asm in _assemblies.Append(typeof(object).Assembly))
            {
                paths[asm.GetName().Name!] = asm.Location;
            }
            return paths.Values.Select(p => MetadataReference.CreateFromFile(p)).ToArray();
        }

        /// <summary>
        /// Collectible context, because base(true) is passed, that resolves dependencies only from
        /// the approved assemblies.
        /// </summary>
        private sealed class ScriptLoadContext : AssemblyLoadContext
        {
            private Assembly[] _approved;
            public ScriptLoadContext(Assembly[] approved) : base(true) { _approved = approved; }
            protected override Assembly? Load(AssemblyName assemblyName)
            {
                // Returning null for any other name lets the runtime fall back to the default load
                // context.
                return _approved.FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), assemblyName));
            }
        }
    }
}
