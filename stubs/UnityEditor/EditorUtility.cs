// Stand-in for the Unity editor (not the real editor): editor utilities, present only in the Editor build.
using UnityEngine;

namespace UnityEditor
{
    public static class EditorUtility
    {
        /// <summary>Marks the asset changed, so that AssetDatabase.SaveAssets writes it to its file.</summary>
        public static void SetDirty(Object target) => AssetDatabase.SetDirty(target);
    }
}
