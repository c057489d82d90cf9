using RoR2;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Skins
    {
        /// <summary>
        /// A skin over the model at root: its own copy of the renderer infos, and the object
        /// activations (none when null).
        /// </summary>
        internal static SkinDef CreateSkinDef(string nameToken, Sprite icon, CharacterModel.RendererInfo[] rendererInfos,
            GameObject root, string name, SkinDefParams.GameObjectActivation[] gameObjectActivations)
        {
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = name + "Params";
            parameters.rendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            parameters.gameObjectActivations = gameObjectActivations ?? new SkinDefParams.GameObjectActivation[0];
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.rootObject = root;
            skin.skinDefParams = parameters;
            return skin;
        }
    }
}
