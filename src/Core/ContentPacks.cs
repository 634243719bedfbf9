/*
 * Registers one content pack with the game and fills it from three static lists: skill
 * definitions, buff definitions and entity state types. Initialize hooks the content manager's
 * provider collection; the manager then calls LoadStaticContentAsync, GenerateContentPackAsync and
 * FinalizeAsync in turn, and each finishes in a single step.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Skills;

namespace EnforcerAlts.Core
{
    internal class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// Other code must add to these lists before static content loads; LoadStaticContentAsync
        /// copies them with ToArray, so entries added later do not reach the pack.
        /// </summary>
        public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public static readonly List<RoR2.BuffDef> buffDefs = new List<RoR2.BuffDef>();
        public static readonly List<System.Type> entityStateTypes = new List<System.Type>();
        internal readonly ContentPack contentPack = new ContentPack();

        public string identifier => "com.Personal.EnforcerTweaks";

        public void Initialize()
        {
            // Must be called before content loading starts, or AddProvider never runs and none of
            // the lists reach the game.
            ContentManager.collectContentPackProviders += AddProvider;
        }

        private void AddProvider(ContentManager.AddContentPackProviderDelegate add)
        {
            add(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;
            contentPack.skillDefs.Add(skillDefs.ToArray());
            contentPack.buffDefs.Add(buffDefs.ToArray());
            contentPack.entityStateTypes.Add(entityStateTypes.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
