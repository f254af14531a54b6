using System;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Swaps UI Toolkit's default shader for a bundled substitute on Adreno 3xx GPUs running OpenGL ES 3.
    /// </summary>
    public static class UITKShaderFix
    {
        private const string ShaderPath = "UITK/Shaders/UIRDefault-Adreno3xx";

        private static Shader? substitute;
        private static FieldInfo? materialField;
        private static PropertyInfo? materialProperty;

        // Adreno 3xx under OpenGL ES 3; tolerates whatever sits between the name and the model number.
        private static bool NeedsFix() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES3 && Regex.IsMatch(SystemInfo.graphicsDeviceName ?? "", @"Adreno[^0-9]*3\d\d\b");

        // Runs before the first scene loads, so the substitute is in place when the first panel
        // builds; a watcher re-applies it every frame.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (!NeedsFix()) return;

            // A missing or unsupported substitute leaves the stock shader, rather than assigning
            // one that cannot render.
            substitute = Resources.Load<Shader>(ShaderPath);
            if (substitute == null || !substitute.isSupported)
            {
                Debug.LogWarning($"[UITKShaderFix] substitute shader missing or unsupported on {SystemInfo.graphicsDeviceName}");
                return;
            }

            // The default material lives on an internal type reached by reflection; if either
            // member cannot be found, nothing is installed and no watcher is created.
            var t = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements.UIR.Shaders");
            materialField = t?.GetField("s_DefaultMaterial", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            materialProperty = t?.GetProperty("defaultMaterial", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (materialField == null || materialProperty == null)
            {
                Debug.LogWarning("[UITKShaderFix] UIR.Shaders layout changed, substitute not applied");
                return;
            }

            // The watcher's object is hidden, unsaved and survives scene loads, so re-application
            // continues for the whole session.
            var go = new GameObject("UITKShaderFix") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Watcher>();
            Reapply();
            Debug.Log($"[UITKShaderFix] UI Toolkit default shader substituted on {SystemInfo.graphicsDeviceName}");
        }

        // Swaps the shader on the cached default material, keeping its keywords.
        private static void Reapply()
        {
            // Prefer the cached field so the property getter is not invoked; fall back to it while
            // the field is still empty.
            var mat = materialField!.GetValue(null) as Material
                   ?? materialProperty!.GetValue(null) as Material;
            // Returns quickly once swapped, so the per-frame call costs little.
            if (mat == null || mat.shader == substitute) return;
            // Replacing the shader can reset keywords, so they are saved and restored.
            var kw = mat.shaderKeywords;
            mat.shader = substitute;
            mat.shaderKeywords = kw;
        }
        private class Watcher : MonoBehaviour
        {
            private void Update() => Reapply();
        }
    }
}
