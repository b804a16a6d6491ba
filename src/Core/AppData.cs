using System.Text;

namespace CarrierSIM.Core;

/// <summary>The program's data folder, %LOCALAPPDATA%\CarrierSIM, and its capped line files.</summary>
public static class AppData
{
    /// <summary>Held while any file in the folder is written or rewritten.</summary>
    internal static readonly object Gate = new();

    public static string Directory => System.IO.Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CarrierSIM")).FullName;

    /// <summary>
    /// Appends one line; past maxBytes the oldest whole lines are dropped, the new one always kept.
    /// </summary>
    public static void AppendCapped(string path, string line, int maxBytes)
    {
        lock (Gate)
        {
            File.AppendAllText(path, line + "\n");
            if (new FileInfo(path).Length <= maxBytes) return;
            var lines = File.ReadAllLines(path);
            var size = lines.Sum(l => Encoding.UTF8.GetByteCount(l) + 1);
            var skip = 0;
            while (size > maxBytes && skip < lines.Length - 1) size -= Encoding.UTF8.GetByteCount(lines[skip++]) + 1;
            File.WriteAllText(path, string.Concat(lines.Skip(skip).Select(l => l + "\n")));
        }
    }
}
