/*
 * Turns setup's command-line arguments into an Options object. Each switch is matched
 * case-insensitively, a later switch overrides an earlier one for the same property, and
 * unrecognised arguments are skipped.
 */
using System;

namespace WeltaTro;

internal sealed class Options
{
    public string? Dir { get; private set; }
    public bool Silent { get; private set; }

    /// <summary>Null leaves the default.</summary>
    public bool? Desktop { get; private set; }
    public bool? Launch { get; private set; }
    public bool Help { get; private set; }

    public static Options Parse(string[] args)
    {
        var options = new Options();
        // /D= is matched case-sensitively, unlike /dir=. A bare /dir or /D takes the next argument
        // as the folder and consumes it, so the loop skips it; when it is the last argument it is
        // ignored.
        for (int i = 0; i < args.Length; i++) {
            string arg = args[i];
            if (Is(arg, "/S") || Is(arg, "/silent") || Is(arg, "/quiet") || Is(arg, "--silent")) {
                options.Silent = true;
            } else if (Is(arg, "/desktop")) options.Desktop = true;
            else if (Is(arg, "/nodesktop")) options.Desktop = false;
            else if (Is(arg, "/launch")) options.Launch = true;
            else if (Is(arg, "/nolaunch")) options.Launch = false;
            else if (Is(arg, "/?") || Is(arg, "/help") || Is(arg, "--help")) options.Help = true;
            else if (arg.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))
                options.Dir = arg.Substring("/dir=".Length).Trim('"');
            else if (arg.StartsWith("/D=", StringComparison.Ordinal))
                options.Dir = arg.Substring("/D=".Length).Trim('"');
            else if ((Is(arg, "/dir") || Is(arg, "/D")) && i + 1 < args.Length)
                options.Dir = args[++i].Trim('"');
        }
        return options;
    }

    private static bool Is(string value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
