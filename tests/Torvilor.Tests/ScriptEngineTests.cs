/*
 * Compiles and runs script bodies with ScriptRunner. ScriptCompiler is given the context type, a
 * preamble that reads context.Six into six, and System plus System.Linq as imports. Run passes
 * each body with a new ScriptContext and returns the ExecutionOutcome, whose status, result, error
 * and diagnostics the tests check.
 */
using Torvilor.Desktop;
using Torvilor.Execution;

namespace Torvilor.Tests;

/// <summary>
/// The field read by the compiler's preamble.
/// </summary>
public sealed class ScriptContext { public int Six = 6; }

public class ScriptEngineTests
{
    static readonly ScriptRunner Runner = new(new ScriptCompiler(typeof(ScriptContext), "var six = context.Six;", ["System", "System.Linq"]));
    static ExecutionOutcome Run(string code) => Runner.Run(code, new ScriptContext());

    [Fact]
    public void ScriptBodiesReturnTheirResult()
    {
        // six comes from the preamble, so 6 * 7 gives 42.
        Assert.Equal(42, Run("var x = six; return x * 7;").Result!.Value.GetInt32());
        Assert.Equal("a1", Run("using System.Text;\nreturn new StringBuilder(\"a\").Append(1).ToString();").Result!.Value.GetString());
        // A body may open with a using directive or declare a record before its statements; here 1
        // + 2 gives 3.
        Assert.Equal(3, Run("record Point(int X);\nreturn new[] { new Point(1), new Point(2) }.Sum(p => p.X);").Result!.Value.GetInt32());
    }

    [Fact]
    public void CompileErrorsComeBackAtTheUsersLine()
    {
        // "missing" begins at column 9 of the third user line, after two spaces. Expecting CS0103
        // at (3, 9) checks that the preamble and imports do not shift positions.
        var outcome = Run("using System.Text;\nvar a = 1;\nreturn  missing;");
        Assert.Equal("compilation_failed", outcome.Status);
        var diagnostic = Assert.Single(outcome.Diagnostics!);
        Assert.Equal(("CS0103", 3, 9), (diagnostic.Id, diagnostic.Line, diagnostic.Column));
    }

    [Fact]
    public void FailuresAreRefusedWithTheirReason()
    {
        var thrown = Run("throw new InvalidOperationException(\"boom\");");
        // A thrown exception is reported as "Type: message".
        Assert.Equal(("script_failed", "InvalidOperationException: boom"), (thrown.Status, thrown.Error));
        Assert.Equal("script_failed", Run("return System.Threading.Tasks.Task.FromResult(1);").Status);
        // A 300,000-character result is expected to be refused as result_not_serializable rather
        // than returned.
        Assert.Equal("result_not_serializable", Run("return new string('x', 300000);").Status);
    }
}
