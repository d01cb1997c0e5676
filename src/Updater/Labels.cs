/*
 * Each Updater string comes from a static method with a one- or two-letter name, in the groups the
 * comments mark. ab and am forward the same layout constant. The rest return literals: English for
 * commands and statuses, and Russian for most of the window's text.
 */
namespace Resources;

/// <summary>The Updater's strings: command words and options, paths, statuses and window text.</summary>
internal static class Labels
{
    // Command words and options of SetupProgram.Main, also what UpdateService.LaunchInstaller passes on.
    internal static string q() => "activate";
    internal static string v() => "verify";
    internal static string X() => "launch-installer";
    internal static string x() => "update";
    internal static string Y() => "preflight";
    internal static string y() => "install";
    internal static string Z() => "uninstall";
    internal static string z() => "check-uninstall";
    internal static string R() => "--package";
    internal static string r() => "--root";
    internal static string S() => "--result";
    internal static string s() => "--config";
    internal static string T() => "--previous-version";

    // Paths and process names.
    internal static string B() => "Torvilor";
    internal static string u() => "Revit";
    internal static string U() => "torvilor.torvilor-package.json";
    internal static string V() => "releases";
    internal static string W() => "plugin";
    /// <summary>
    /// ab and am both read TorvilorLayout.Updater, so the two can never differ, and the updater's
    /// file name changes in one place.
    /// </summary>
    internal static string ab() => Torvilor.Setup.TorvilorLayout.Updater;
    internal static string am() => Torvilor.Setup.TorvilorLayout.Updater;
    internal static string c() => ".lock";
    internal static string ad() => "AGENT_HOME";
    internal static string aE() => ".agent";
    internal static string aF() => "config.toml";
    internal static string aG() => "Autodesk";
    internal static string ag() => "Addins";
    /// <summary>
    /// aH returns one fixed year, not a list of years.
    /// </summary>
    internal static string aH() => "2026";
    internal static string ah() => "state";
    internal static string aI() => "torvilor-bak.json";
    internal static string aJ() => "Torvilor.Mcp";
    internal static string aK() => "Updater";
    internal static string aL() => "Updater";
    internal static string b() => "work";
    internal static string al() => "update-status.json";
    internal static string an() => "launch";
    internal static string aO() => "-";
    internal static string bs() => "update.lock";
    internal static string Cg() => "update-error.txt";
    internal static string n() => "00AAC56B-CD44-11d0-8CC2-00C04FC295EE";

    // Results and messages of the commands.
    internal static string w() => "verified";
    internal static string ac() => "succeeded";
    /// <summary>
    /// The five options named here are those that R, r, S, s and T return. The text is a literal,
    /// so a new or renamed option has to be written into it by hand.
    /// </summary>
    internal static string t() => "Unknown option: use --package, --root, --result, --config or --previous-version, each with a value.";
    /// <summary>
    /// The eight words listed are those that q, v, X, x, Y, y, Z and z return, and this message has
    /// to be kept in step with them by hand.
    /// </summary>
    internal static string aA() => "Unknown command: use activate, verify, preflight, install, check-uninstall, uninstall, update or launch-installer.";
    internal static string aa() => "The installed version is not the one this upgrade replaces.";
    internal static string aB() => "The upgrade comes from another origin or channel.";
    internal static string aC() => "The release folder is incomplete.";
    internal static string aD() => "Torvilor setup failed unexpectedly.";
    internal static string ae() => "AGENT_HOME must be a full path.";
    internal static string af() => "The settings file must be a full path.";
    internal static string ai() => "Close Revit before changing Torvilor.";
    internal static string aj() => "Close the Torvilor MCP server before changing Torvilor.";
    internal static string ak() => "Another Torvilor updater is running.";
    internal static string aM() => "Torvilor is not installed.";
    internal static string aN() => "The installed Torvilor updater is missing.";
    internal static string N() => "The update's file version does not match its release.";
    internal static string O() => "The update is not signed by a trusted publisher.";
    internal static string o() => "The update's signer could not be read.";
    internal static string P() => "The update's certificate could not be read.";
    internal static string p() => "The update's certificate is malformed.";
    internal static string Q() => "The update is signed by a publisher this installation does not trust.";

    // Update statuses: the state, then the message.
    internal static string bT() => "up_to_date";
    internal static string bt() => "Torvilor is up to date.";
    internal static string bU() => "downloading";
    /// <summary>
    /// Messages that begin with a space, such as bu, bw and CC, are tails placed after text
    /// supplied at the call, so the leading space must stay.
    /// </summary>
    internal static string bu() => " is being downloaded.";
    internal static string bV() => "republished";
    internal static string bv() => "The release changed while it was downloaded; the next check takes it.";
    internal static string bW() => "deferred";
    internal static string bw() => " waits: ";
    internal static string bX() => "";
    internal static string Cb() => "installing";
    internal static string CC() => " is being installed.";
    internal static string Cc() => "The installer could not be started.";
    internal static string CD() => "The installer did not complete the update.";
    internal static string Cd() => "device_synced";
    internal static string CE() => "updated";
    internal static string Ce() => "Torvilor was updated.";
    internal static string CF() => "updated_plugin_pending";
    /// <summary>
    /// Cf ends with a space and CG begins with one, so a value joined between them reads as one
    /// sentence.
    /// </summary>
    internal static string Cf() => "Torvilor ";
    internal static string CG() => " is installed; the assistant's plugin needs attention.";
    internal static string CH() => "The update failed.";
    internal static string Ch() => "failed";

    // Arguments of the downloaded setup program.
    internal static string by() => "/VERYSILENT";
    internal static string bZ() => "/SUPPRESSMSGBOXES";
    internal static string bz() => "/NORESTART";
    internal static string CA() => "/SP-";
    /// <summary>
    /// Ca and CB end in "=" so that their value follows with no space. bx and bY read as the start
    /// and end of a log file name, with a value joined between them.
    /// </summary>
    internal static string Ca() => "/LOG=";
    internal static string bx() => "setup-";
    internal static string bY() => ".log";
    internal static string CB() => "/UPGRADEFROM=";

    // The window.
    internal static string h() => "Torvilor";
    internal static string F() => "Segoe UI";
    internal static string f() => "XR-XXXX-XXXX-XXXX";
    /// <summary>
    /// G onward are mostly Russian. G means "Access code", g "More details", m "Back", i
    /// "Installing and updating Torvilor for Revit.", I "Installation is managed by an
    /// administrator.", j "Version " with a trailing space, K "Launch", k "Preparing the Torvilor
    /// connection.", L "Please wait", l "Installation" and M "Run the installer".
    /// </summary>
    internal static string G() => "Код доступа";
    internal static string g() => "Подробнее";
    internal static string m() => "Назад";
    internal static string H() => "";
    internal static string i() => "Установка и обновления Torvilor для Revit.";
    internal static string I() => "Установка управляется администратором.";
    internal static string J() => "Updater.logo.png";
    internal static string j() => "Версия ";
    internal static string K() => "Запуск";
    internal static string k() => "Готовим подключение Torvilor.";
    internal static string L() => "Подождите";
    internal static string l() => "Установка";
    internal static string M() => "Запустить установщик";
}
