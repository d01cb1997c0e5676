/*
 * Returns the script engine's fixed text: fragments that wrap a script's code in a generated
 * class, and the codes and messages of its outcomes.
 */
namespace App.Text
{
    /// <summary>The script engine's strings: the generated wrapper around a script and its outcome codes.</summary>
    internal static class StringTable
    {
        internal static string GetText1() => "";
        internal static string GetText2() => "#line hidden\n";
        internal static string GetText3() => "using ";
        internal static string GetText4() => ";";
        internal static string GetText5() => "#line ";
        internal static string GetText6() => "";
        internal static string GetText7() => "#line hidden";
        internal static string GetText8() => "public static class TorvilorScript\n{\npublic static object Run(";
        internal static string GetText9() => " context)\n{\n";
        internal static string GetText10() => "\n#line 1\n";
        internal static string GetText11() => "\n#line hidden\nreturn null;\n}\n}\n";
        internal static string GetText12() => "TorvilorScript_";
        internal static string GetText13() => "N";
        internal static string GetText14() => "TorvilorScript";
        internal static string GetText15() => "Run";
        /// <summary>
        /// The name of the .NET runtime's AppContext entry that lists the paths of the platform's
        /// assemblies.
        /// </summary>
        internal static string GetText16() => "TRUSTED_PLATFORM_ASSEMBLIES";
        internal static string GetText17() => "System.Threading.Tasks.";
        internal static string GetText18() => "Scripts run synchronously: return a value, not a Task.";
        internal static string GetText19() => "completed";
        internal static string GetText20() => "result_not_serializable";
        /// <summary>
        /// The 256 KiB is plain text in this message, so a change to the result limit must also be
        /// made here.
        /// </summary>
        internal static string GetText21() => "The result could not be written as JSON of at most 256 KiB.";
        internal static string GetText22() => "compilation_failed";
        internal static string GetText23() => "script_failed";
        internal static string GetText24() => ": ";
    }
}
