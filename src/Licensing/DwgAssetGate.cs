using System;
using System.IO;
using System.Threading.Tasks;

namespace CadDash.Licensing
{
    /// <summary>
    /// Library drawings may ship locked: the same drawing under a ".locked" suffix
    /// (name.dwg.locked).
    /// </summary>
    public static class DwgAssetGate
    {
        private const string LockedSuffix = ".locked";

        /// <summary>
        /// The path itself when it exists; otherwise a temporary .dwg copy of its locked file,
        /// which the caller deletes (isTemp true).
        /// </summary>
        public static string GetImportablePath(string path, out bool isTemp)
        {
            isTemp = !File.Exists(path);
            if (!isTemp)
                return path;

            string tempPath = Path.Combine(Path.GetTempPath(), "CadDash_" + Guid.NewGuid().ToString("N") + ".dwg");
            File.Copy(path + LockedSuffix, tempPath);
            return tempPath;
        }

        /// <summary>
        /// Renames every *.dwg.locked below the folder to the plain .dwg beside it.
        /// </summary>
        public static Task FixAllAsync(string folder) => Task.Run(() =>
        {
            foreach (string lockedPath in Directory.GetFiles(folder, "*.dwg" + LockedSuffix, SearchOption.AllDirectories))
            {
                string plainPath = lockedPath.Substring(0, lockedPath.Length - LockedSuffix.Length);
                if (!File.Exists(plainPath))
                    File.Move(lockedPath, plainPath);
            }
        });
    }
}
