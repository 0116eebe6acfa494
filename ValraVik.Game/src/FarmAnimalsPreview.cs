using System;
using System.IO;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Copies the earlier edition's save files into the preview build's folder.
    /// </summary>
    public static class FarmAnimalsPreview
    {
        public const bool On = false;
        public const bool AnyPreview = false;
        public const string V1Folder = "Rallefen Land";

        /// <summary>
        /// Runs before the first scene loads, so animals are forced on for the whole session. The
        /// flag is cleared again on quit.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Version2()
        {
            FarmRules.ForceAnimals = true;
            Application.quitting += () => FarmRules.ForceAnimals = false;
        }

        /// <summary>
        /// Trailing separators are trimmed first. Otherwise GetParent would return the folder
        /// itself. Example: "/data/Preview/" gives "/data/Rallefen Land".
        /// </summary>
        public static string V1Directory(string previewDirectory)
            => Path.Combine(Directory.GetParent(Path.GetFullPath(previewDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).FullName, V1Folder);
        public static int Seed(string previewDirectory)
        {
            string source = V1Directory(previewDirectory);
            char[] trim = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // When the preview folder is the V1 folder itself, nothing is copied. Paths are
            // compared ignoring case.
            if (string.Equals(Path.GetFullPath(source).TrimEnd(trim),
                Path.GetFullPath(previewDirectory).TrimEnd(trim), StringComparison.OrdinalIgnoreCase)) return 0;
            int copied = 0;
            foreach (string file in new[] { "valravik-save.json", "valravik-cat.json" })
            {
                string from = Path.Combine(source, file), to = Path.Combine(previewDirectory, file);
                // Never overwrites an existing preview save. The folder is created only when a
                // file is actually copied. Returns 0 to 2.
                if (File.Exists(from) && !File.Exists(to))
                {
                    Directory.CreateDirectory(previewDirectory);
                    File.Copy(from, to);
                    copied++;
                }
            }
            return copied;
        }
    }
}
