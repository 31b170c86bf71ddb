using System.IO;
using System.Windows.Forms;

namespace WeltaTro;

/// <summary>
/// The few .NET Core members the setup calls that .NET Framework 4.8 lacks,
/// with their net48 meaning.
/// </summary>
internal static class NetFx
{
    extension(File)
    {
        /// <summary>File.Move that replaces an existing target when asked to.</summary>
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(Application)
    {
        /// <summary>On net48 the DPI mode is declared in app.manifest; nothing is left to set.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
    }
}

internal enum HighDpiMode { SystemAware }
