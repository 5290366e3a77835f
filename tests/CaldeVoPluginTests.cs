/*
 * Exercises the CaldeVo plug-in end to end. Each test builds the four survivor bodies with Host,
 * may break one, and calls Host.Run. It then inspects the catalog's skins, the language table or
 * the captured console. Run replaces the catalog's bodies, skins and availability each time.
 * ContentManager and Console.Out are global, so tests put them back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using CaldeVo.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// The plug-in, the catalog, the hooks and the console are global, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeVo.Tests
{
    public class CaldeVoPluginTests
    {
        /// <summary>
        /// Reads the catalog's skin array at the body's index. A body not handed to the catalog
        /// gets index -1, and this indexing throws.
        /// </summary>
        private static SkinDef[] CatalogSkins(GameObject body)
        {
            return BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
        }

        private static GameObject Model(GameObject body)
        {
            // Follows the body's ModelLocator to the model that holds the skin controller and the
            // renderers.
            return body.GetComponent<ModelLocator>().modelTransform.gameObject;
        }

        [Fact]
        public void StartPutsHGStandardOnTheFourMaterialsThatTheSkinsUse()
        {
            GameObject[] bodies = Host.BuildBodies();
            Host.Run(bodies);

            // Index 1 is the skin added after each default at index 0. The order follows
            // BuildBodies: Huntress, Bandit2, Commando, Merc.
            Material[] materials = bodies.Select(body => CatalogSkins(body)[1].rendererInfos[0].defaultMaterial).ToArray();
            Assert.Equal(new[] { "Elvitro", "Sidekico", "Michael", "Balto" }.Select(character => $"Assets/Resources/{character}/{character}Mat.mat"), materials.Select(material => material.name));
            Assert.All(materials, material => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", material.shader.name));
        }

        /// <summary>
        /// rendererIndex counts renderers in hierarchy order, which here is BuildBody's Part
        /// number. meshReplacements gives renderer index and mesh file name, or none, in the skin's
        /// order. Huntress's row means renderer 11 gets no mesh and renderer 10 gets Elvitro.mesh.
        /// </summary>
        [Theory]
        [InlineData(0, "Elvitro", "ELVITRO_SKIN_DOGNTSKINDEF_NAME", 10, "11:none 10:Elvitro.mesh")]
        [InlineData(1, "Sidekico", "ELVITRO_SKIN_SIDEKICOSKINDEF_NAME", 2, "0:none 1:none 2:Sidekico.mesh 3:none 6:none")]
        [InlineData(2, "Michael", "ELVITRO_SKIN_MICHAELSKINDEF_NAME", 6, "6:Michael.mesh")]
        [InlineData(3, "Balto", "ELVITRO_SKIN_BALTOSKINDEF_NAME", 3, "3:Balto.mesh")]
        public void EachSurvivorGetsItsSkinAfterItsDefault(int bodyIndex, string character, string nameToken, int rendererIndex, string meshReplacements)
        {
            GameObject[] bodies = Host.BuildBodies();
            GameObject model = Model(bodies[bodyIndex]);
            ModelSkinController skinController = model.GetComponent<ModelSkinController>();
            // The default skin and renderers are taken before Run, so later assertions check
            // identity, not just names.
            SkinDef defaultSkin = skinController.skins[0];
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

            Host.Run(bodies);

            // Same, not Equal: the controller must hold the very array the catalog holds.
            Assert.Same(skinController.skins, CatalogSkins(bodies[bodyIndex]));
            Assert.Equal(2, skinController.skins.Length);
            SkinDef skin = skinController.skins[1];
            Assert.Equal($"{character}SkinDef", skin.name);
            Assert.Equal(nameToken, skin.nameToken);
            Assert.Same(model, skin.rootObject);
            Assert.Equal(new[] { defaultSkin }, skin.baseSkins);
            Assert.Equal($"Assets\\SkinMods\\CaldeVo\\Icons\\{character}SkinDefIcon.png", skin.icon.name);
            CharacterModel.RendererInfo rendererInfo = Assert.Single(skin.rendererInfos);
            Assert.Equal($"Assets/Resources/{character}/{character}Mat.mat", rendererInfo.defaultMaterial.name);
            Assert.Same(renderers[rendererIndex], rendererInfo.renderer);
            Assert.Equal(meshReplacements, string.Join(" ", skin.meshReplacements.Select(replacement => $"{Array.IndexOf(renderers, replacement.renderer)}:{replacement.mesh?.name.Split('\\').Last() ?? "none"}")));
        }

        [Fact]
        public void ASkinGetsTheUnlockableNamedAfterItsCharacterOnlyWhenTheContentHasOne()
        {
            UnlockableDef elvitroUnlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            elvitroUnlockable.cachedName = "Elvitro";
            ContentManager.unlockableDefs = new[] { elvitroUnlockable };
            GameObject[] bodies = Host.BuildBodies();
            try
            {
                Host.Run(bodies);
            }
            finally
            {
                // Reset even if Run throws, since later tests read this static array.
                ContentManager.unlockableDefs = new UnlockableDef[0];
            }

            Assert.Same(elvitroUnlockable, CatalogSkins(bodies[0])[1].unlockableDef);
            Assert.Null(CatalogSkins(bodies[1])[1].unlockableDef);
        }

        /// <summary>
        /// Each case breaks one body: Huntress is left out of the catalog, Bandit2 has no
        /// ModelLocator, Commando's model lacks a ModelSkinController, and Merc has three
        /// renderers, one short of Balto's index 3.
        /// </summary>
        [Theory]
        [InlineData(0, "Failed to add \"ElvitroSkinDef\" skin because \"HuntressBody\" doesn't exist")]
        [InlineData(1, "Failed to add \"SidekicoSkinDef\" skin to \"Bandit2Body\" because it doesn't have \"ModelLocator\" component")]
        [InlineData(2, "Failed to add \"MichaelSkinDef\" skin to \"CommandoBody\" because it doesn't have \"ModelSkinController\" component")]
        [InlineData(3, "Failed to add \"BaltoSkinDef\" skin to \"MercBody\"\n[Warning: Elvitro&FriendsSkinPack] Field causing issue: Renderer Infos")]
        public void EachFailureLogsItsWarningAndLeavesTheOtherSkinsAdded(int brokenIndex, string warning)
        {
            GameObject[] bodies = Host.BuildBodies();
            GameObject[] catalogBodies = bodies;
            switch (brokenIndex)
            {
                case 0:
                    catalogBodies = bodies.Skip(1).ToArray();
                    break;
                case 1:
                    bodies[1] = new GameObject("Bandit2Body");
                    break;
                case 2:
                    bodies[2] = new GameObject("CommandoBody");
                    bodies[2].AddComponent<ModelLocator>().modelTransform = new GameObject("mdlCommandoBody").transform;
                    break;
                case 3:
                    bodies[3] = Host.BuildBody("MercBody", 3);
                    break;
            }
            // The stub logger writes to the console, so output is captured here and restored
            // afterwards.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Host.Run(catalogBodies);
            }
            finally
            {
                Console.SetOut(console);
            }

            // Windows line breaks are normalized so the two-line Merc warning matches.
            Assert.Contains($"[Warning: Elvitro&FriendsSkinPack] {warning}", log.ToString().Replace("\r\n", "\n"));
            // The other three bodies still get their skin, so one failure does not stop the rest.
            Assert.All(bodies.Where((body, index) => index != brokenIndex), body => Assert.Equal(2, CatalogSkins(body).Length));
        }

        /// <summary>
        /// Unknown tokens come back unchanged, so the stale token returning itself proves the
        /// reload cleared the table. The four names prove they are set again after the clear.
        /// </summary>
        [Fact]
        public void LoadStringsLoadsTheLanguageThenNamesTheSkins()
        {
            Language english = Host.Run(Host.BuildBodies());
            english.SetStringByToken("LEFT_FROM_BEFORE", "stale");

            english.LoadStrings();

            Assert.Equal("LEFT_FROM_BEFORE", english.GetLocalizedStringByToken("LEFT_FROM_BEFORE"));
            string[] tokens = { "ELVITRO_SKIN_DOGNTSKINDEF_NAME", "ELVITRO_SKIN_SIDEKICOSKINDEF_NAME", "ELVITRO_SKIN_MICHAELSKINDEF_NAME", "ELVITRO_SKIN_BALTOSKINDEF_NAME" };
            Assert.Equal(new[] { "Elvitro", "Sidekico", "Michael", "Balto" }, tokens.Select(english.GetLocalizedStringByToken));
        }

        /// <summary>
        /// Run builds every skin without the stub Awake throwing, yet a bare SkinDef made
        /// afterwards still throws.
        /// </summary>
        [Fact]
        public void SkinDefAwakeIsHeldOffOnlyWhileThePluginBuildsItsSkins()
        {
            GameObject[] bodies = Host.BuildBodies();

            Host.Run(bodies);

            Assert.All(bodies, body => Assert.Equal(2, CatalogSkins(body).Length));
            Assert.Throws<InvalidOperationException>(() => ScriptableObject.CreateInstance<SkinDef>());
        }
    }
}
