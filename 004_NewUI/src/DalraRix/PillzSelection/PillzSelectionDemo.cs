/*
 * Draws one immediate-mode button that toggles the assigned effect's selection and labels it from
 * the current state.
 */
using UnityEngine;

namespace DalraRix.PillzSelection
{
    public sealed class PillzSelectionDemo : MonoBehaviour
    {
        public PillzSelectionOrbit effect;

        void OnGUI()
        {
            var rect = new Rect(16f, 16f, 230f, 44f);
            // With no effect assigned, the button still shows "Select card", but clicking it does
            // nothing.
            if (GUI.Button(rect, effect != null && effect.IsSelected ? "Deselect card" : "Select card") && effect != null)
                effect.SetSelected(!effect.IsSelected);
        }
    }
}
