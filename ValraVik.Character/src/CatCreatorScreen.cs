using System.IO;
using UnityEngine;

namespace ValraVik.Character
{
    public sealed class CatCreatorScreen : MonoBehaviour
    {
        public static string SavePath => Path.Combine(Application.persistentDataPath, "valravik-cat.json");
        /// <summary>
        /// Starts disabled, so Unity skips its per-frame callbacks until re-enabled.
        /// </summary>
        void Awake() => enabled = false;
    }
}
