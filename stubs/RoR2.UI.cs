// Stands in for the game's UI (RoR2.UI): the HUD with its level text, and the character select
// screen (CharacterSelectController, HGHeaderNavigationController, MPButton, HGButton,
// SurvivorIconController). Nothing is laid out or drawn; the graphics hold their colours.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public static event Action<HUD> onHudTargetChangedGlobal;

        public GameObject mainContainer;
        public LevelText levelText;
        GameObject m_TargetBodyObject;

        // The body the HUD shows; a new one is announced to onHudTargetChangedGlobal.
        public GameObject targetBodyObject
        {
            get => m_TargetBodyObject;
            set
            {
                if (m_TargetBodyObject == value) return;
                m_TargetBodyObject = value;
                onHudTargetChangedGlobal?.Invoke(this);
            }
        }
    }

    public class LevelText : MonoBehaviour
    {
        public TextMeshProUGUI targetText;
    }

    public class MPButton : Button { }

    public class HGButton : MPButton { }

    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable]
        public class Header
        {
            public MPButton headerButton;
        }

        public List<Header> headers = new List<Header>();
        public int currentHeaderIndex;
        public GameObject headerHighlightObject;
    }

    public class SurvivorIconController : MonoBehaviour
    {
        public SurvivorDef survivorDef;
        public HGButton hgButton;
        public GameObject survivorIsSelectedEffect;
    }

    public class CharacterSelectController : MonoBehaviour
    {
        [SerializeField] GameObject loadoutHeaderButton;
        SurvivorDef currentSurvivorDef;

        // Stand-in only: what the player's click on a survivor icon does.
        public void SelectSurvivor(SurvivorDef def) => currentSurvivorDef = def;

        // Only the chosen survivor's icon shows as selected. Not inlined, so that it can be patched.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            foreach (SurvivorIconController icon in GetComponentsInChildren<SurvivorIconController>(true))
                if (icon.survivorIsSelectedEffect) icon.survivorIsSelectedEffect.SetActive(icon.survivorDef == currentSurvivorDef);
        }
    }
}
