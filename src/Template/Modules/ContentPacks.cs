using System.Collections;
using RoR2.ContentManagement;

namespace Shadow.RayRisk.Template.Modules
{
    /// <summary>
    /// The provider the game asks for the mod's content when it loads content.
    /// </summary>
    internal sealed class ContentPacks : IContentPackProvider
    {
        public string identifier => Plugin.MODUID;

        internal void Initialize() => ContentManager.collectContentPackProviders += add => add(this);

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            yield break;
        }

        /// <summary>
        /// Everything is registered by the time the game loads content, so the lists are read here.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            var pack = args.output;
            pack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            pack.masterPrefabs.Add(Content.masterPrefabs.ToArray());
            pack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());
            pack.survivorDefs.Add(Content.survivorDefs.ToArray());
            pack.skillDefs.Add(Content.skillDefs.ToArray());
            pack.skillFamilies.Add(Content.skillFamilies.ToArray());
            pack.entityStateTypes.Add(Content.entityStates.ToArray());
            pack.buffDefs.Add(Content.buffDefs.ToArray());
            pack.effectDefs.Add(Content.effectDefs.ToArray());
            pack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            yield break;
        }
    }
}
