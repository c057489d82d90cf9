/*
 * Recolors the character-select screen while the survivor whose cachedName is RayRisk is selected,
 * through a Harmony postfix on CharacterSelectController.Update that runs every frame. When that
 * survivor is current, a ReySelection component is attached to the controller and tints the
 * loadout headers, their labels, the header highlight and the survivor icons gold and ochre. For
 * any other survivor, the same component puts back every color it recorded.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Shadow.RayRisk
{
    [HarmonyPatch(typeof(CharacterSelectController), "Update")]
    internal sealed class ReySelection : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1f, 0.79f, 0.12f);
        private static readonly Color Ochre = new Color(0.52f, 0.38f, 0.065f);

        private readonly Dictionary<Graphic, Color> originals = new Dictionary<Graphic, Color>();

        private static void Postfix(
            CharacterSelectController __instance,
            SurvivorDef ___currentSurvivorDef,
            GameObject ___loadoutHeaderButton)
        {
            ReySelection comp = __instance.GetComponent<ReySelection>();

            if (!___currentSurvivorDef || ___currentSurvivorDef.cachedName != "RayRisk")
            {
                if (comp)
                    comp.Restore();
                return;
            }

            if (!comp)
                comp = __instance.gameObject.AddComponent<ReySelection>();

            // Without the loadout header button the frame ends here, so the survivor icons are
            // left unpainted too.
            if (!___loadoutHeaderButton)
                return;

            HGHeaderNavigationController nav =
                ___loadoutHeaderButton.GetComponentInParent<HGHeaderNavigationController>();
            if (!nav)
                nav = __instance.GetComponentInChildren<HGHeaderNavigationController>(true);

            if (nav)
            {
                for (int i = 0; i < nav.headers.Count; i++)
                {
                    MPButton header = nav.headers[i].headerButton;
                    if (!header)
                        continue;
                    // The selected header gets a gold background with pale yellow text, the others
                    // an ochre background with gold text.
                    bool active = i == nav.currentHeaderIndex;
                    comp.Paint(header.targetGraphic, active ? Gold : Ochre);
                    foreach (TMP_Text label in header.GetComponentsInChildren<TMP_Text>(true))
                        comp.Paint(label, active ? new Color(1f, 1f, 0.82f) : Gold);
                }

                if (nav.headerHighlightObject)
                    foreach (Image highlight in nav.headerHighlightObject.GetComponentsInChildren<Image>(true))
                        comp.Paint(highlight, Gold);
            }

            foreach (SurvivorIconController icon in __instance.GetComponentsInChildren<SurvivorIconController>(true))
            {
                if (icon.hgButton)
                    comp.Paint(icon.hgButton.targetGraphic as Image, Ochre);
                if (icon.survivorIsSelectedEffect)
                    foreach (Image square in icon.survivorIsSelectedEffect.GetComponentsInChildren<Image>(true))
                        comp.Paint(square, Gold);
            }
        }

        /// <summary>
        /// The original color is stored only on first touch, so later frames, which see the tint,
        /// never overwrite it. Alpha comes from that original, and the color is only assigned when
        /// it differs.
        /// </summary>
        private void Paint(Graphic graphic, Color tint)
        {
            if (!graphic)
                return;
            if (!originals.ContainsKey(graphic))
                originals.Add(graphic, graphic.color);
            tint.a = originals[graphic].a;
            if (graphic.color != tint)
                graphic.color = tint;
        }

        /// <summary>
        /// Destroyed graphics are skipped, and clearing the map lets the next Paint capture fresh
        /// originals.
        /// </summary>
        private void Restore()
        {
            foreach (KeyValuePair<Graphic, Color> kvp in originals)
                if (kvp.Key)
                    kvp.Key.color = kvp.Value;
            originals.Clear();
        }

        private void OnDisable()
        {
            Restore();
        }
    }
}
