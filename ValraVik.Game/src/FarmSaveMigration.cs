using System;
using System.IO;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>The product was renamed, and its data folder moved with it. This copies the save
    /// files out of the previous product's own data folder into the new one, only when each file
    /// does not already exist there. The old files are left exactly where they are.</summary>
    public static class FarmSaveMigration
    {
        private static bool attempted;

        /// <summary>Without a domain reload the static guard would survive into the next play
        /// session, so it is cleared here.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => attempted = false;

        /// <summary>Runs once before the first scene loads. It is idempotent by file existence, so a
        /// second call copies nothing.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void BeforeLoad()
        {
            // A second instance copies nothing; only the first process migrates.
            if (WallpaperStartup.SecondInstance) return;
            if (attempted) return;
            attempted = true;
            try
            {
                var copied = CopyMissing(Application.persistentDataPath);
                if (copied > 0)
                    Debug.Log("Rallefen Land: copied " + copied + " legacy save file(s); originals preserved.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // A blocked or full disk must never stop the farm from opening; the old data stays on disk.
                Debug.LogWarning("Rallefen Land save migration: " + error.Message);
            }
        }

        /// <summary>The legacy data folder is a sibling of the new one under the same parent folder.</summary>
        public static int CopyMissing(string newDirectory)
        {
            // The trailing separator is trimmed because GetParent of a path ending in one returns
            // the folder itself.
            var target = Path.GetFullPath(newDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var company = Path.GetFullPath(Directory.GetParent(target).FullName);
            var legacy = Path.Combine(company, "ValraVik");
            // Compared case-insensitively; when the new folder is already the legacy one, nothing
            // is copied.
            if (string.Equals(legacy, target, StringComparison.OrdinalIgnoreCase)) return 0;
            var copied = 0;
            foreach (var name in new[] { "valravik-save.json", "valravik-cat.json" })
            {
                var from = Path.Combine(legacy, name);
                var to = Path.Combine(target, name);
                // A file already in the target always wins, and a missing legacy file is skipped.
                if (!File.Exists(from) || File.Exists(to)) continue;
                // The target is created only when there is a file to copy.
                Directory.CreateDirectory(target);
                // If the file appears between the check and the copy, this throws IOException,
                // which BeforeLoad catches.
                File.Copy(from, to, overwrite: false);
                copied++;
            }
            return copied;
        }
    }
}
