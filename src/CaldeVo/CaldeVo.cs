/*
 * Adds four extra character skins to existing survivor body prefabs at plugin startup, using
 * assets from an asset bundle embedded in the assembly. Start loads the bundle into the shared
 * static assetBundle. It then swaps the game's HGStandard shader onto the bundle's four skin
 * materials, hooks Language.LoadStrings so each skin's name token resolves, and defers skin
 * building until BodyCatalog is available. BodyCatalogInit temporarily replaces SkinDef.Awake with
 * an empty hook, runs one builder per skin, then removes the hook. Each builder fills a new
 * SkinDef, appends it to the model's ModelSkinController and writes the grown array back into
 * BodyCatalog.skins, logging and skipping that skin on any failure.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using RoR2;
using static RoR2.BodyCatalog;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using static RoR2.Language;
using System.IO;

namespace CaldeVo
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class CaldeVoPlugin : BaseUnityPlugin
    {
        private const string PluginGUID = "com.Elvitro.CaldeVo";
        private const string PluginName = "Elvitro&FriendsSkinPack";
        private const string PluginVersion = "1.0.0";

        /// <summary>
        /// Addressables key of the game's standard shader; the bundle materials are retargeted to
        /// it at startup in place of whatever shader they were saved with.
        /// </summary>
        private const string RoRShader_HGStandard = "RoR2/Base/Shaders/HGStandard.shader";

        /// <summary>
        /// Each skin uses five constants: the SkinDef object name, the language token for its
        /// display name, and asset-bundle paths for the icon sprite, material and mesh. The token
        /// must match what LanguageLoadStrings registers, and the material path must appear in
        /// ReplaceShaders.
        /// </summary>
        private const string ElvitroSkinDefSkinName = "ElvitroSkinDef";
        private const string ElvitroSkinDefSkinNameToken = "ELVITRO_SKIN_DOGNTSKINDEF_NAME";
        private const string ElvitroSkinDefIconPath = "Assets\\SkinMods\\CaldeVo\\Icons\\ElvitroSkinDefIcon.png";
        private const string ElvitroSkinDefMat = "Assets/Resources/Elvitro/ElvitroMat.mat";
        private const string ElvitroSkinDefMesh = "Assets\\SkinMods\\CaldeVo\\Meshes\\Elvitro.mesh";

        private const string SidekicoSkinDefSkinName = "SidekicoSkinDef";
        private const string SidekicoSkinDefSkinNameToken = "ELVITRO_SKIN_SIDEKICOSKINDEF_NAME";
        private const string SidekicoSkinDefIconPath = "Assets\\SkinMods\\CaldeVo\\Icons\\SidekicoSkinDefIcon.png";
        private const string SidekicoSkinDefMat = "Assets/Resources/Sidekico/SidekicoMat.mat";
        private const string SidekicoSkinDefMesh = "Assets\\SkinMods\\CaldeVo\\Meshes\\Sidekico.mesh";

        private const string MichaelSkinDefSkinName = "MichaelSkinDef";
        private const string MichaelSkinDefSkinNameToken = "ELVITRO_SKIN_MICHAELSKINDEF_NAME";
        private const string MichaelSkinDefIconPath = "Assets\\SkinMods\\CaldeVo\\Icons\\MichaelSkinDefIcon.png";
        private const string MichaelSkinDefMat = "Assets/Resources/Michael/MichaelMat.mat";
        private const string MichaelSkinDefMesh = "Assets\\SkinMods\\CaldeVo\\Meshes\\Michael.mesh";

        private const string BaltoSkinDefSkinName = "BaltoSkinDef";
        private const string BaltoSkinDefSkinNameToken = "ELVITRO_SKIN_BALTOSKINDEF_NAME";
        private const string BaltoSkinDefIconPath = "Assets\\SkinMods\\CaldeVo\\Icons\\BaltoSkinDefIcon.png";
        private const string BaltoSkinDefMat = "Assets/Resources/Balto/BaltoMat.mat";
        private const string BaltoSkinDefMesh = "Assets\\SkinMods\\CaldeVo\\Meshes\\Balto.mesh";

        /// <summary>
        /// Set once at the top of Start; static so the static hook callbacks and builders can reach
        /// the plugin's logger.
        /// </summary>
        internal static CaldeVoPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Start has run, because of the null-conditional access; every caller below
        /// runs after Start has assigned Instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Loaded in Start and then read by ReplaceShaders and every skin builder; all of them
        /// assume the load succeeded.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Holds the materials whose shader was replaced in LoadMaterialsWithReplacedShader; in
        /// this file it is only added to.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();


        /// <summary>
        /// The order of steps matters: Instance must be set before anything can log, and the bundle
        /// must be loaded before ReplaceShaders or any builder reads from it.
        /// </summary>
        private void Start()
        {
            Instance = this;

            // The embedded resource name is the assembly's default namespace plus the bundle file
            // name; GetManifestResourceStream returns null if no resource has that name.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CaldeVo.dogntcaldevo"))
            {
                // The stream is disposed right after the call returns, so the bundle must be fully
                // read by LoadFromStream inside the using block.
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // BodyCatalogInit needs body prefabs and their indices, so it is queued until the
            // catalog reports it is available rather than called directly.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Detours Language.LoadStrings through LanguageLoadStrings for the rest of the
            // session; the Action signature matches the hook form (original delegate, instance)
            // that HookEndpointManager expects.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
        }

        /// <summary>
        /// Carries the label of the SkinDef field being set as its message, with the real failure
        /// as InnerException, so the builders' catch blocks can report which field broke.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// The list must hold exactly the material paths the builders later assign as
        /// defaultMaterial.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(RoRShader_HGStandard, new string[]
            {
                ElvitroSkinDefMat,
                SidekicoSkinDefMat,
                MichaelSkinDefMat,
                BaltoSkinDefMat
            });
        }

        /// <summary>
        /// Loads the shader once and applies it to each listed material. Any path missing from the
        /// bundle yields a null Material, and the assignment then throws out of Start.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks the calling thread until the Addressables load finishes, so
            // the shader is ready before any material is touched.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var matPath in materialPaths)
            {
                Material mat = assetBundle.LoadAsset<Material>(matPath);
                mat.shader = shader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// Runs in place of Language.LoadStrings for every language that loads. Calling orig first
        /// lets the language fill its own strings, then the four skin tokens are set on top, with
        /// the same names in every language.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);
            self.SetStringByToken(ElvitroSkinDefSkinNameToken, "Elvitro");
            self.SetStringByToken(SidekicoSkinDefSkinNameToken, "Sidekico");
            self.SetStringByToken(MichaelSkinDefSkinNameToken, "Michael");
            self.SetStringByToken(BaltoSkinDefSkinNameToken, "Balto");
        }

        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
            return;
        }

        /// <summary>
        /// Called once by BodyCatalog.availability after the catalog is ready.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Awake is non-public, so the lookup needs BindingFlags.NonPublic together with
            // Instance.
            MethodInfo method = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // ScriptableObject.CreateInstance invokes Awake at once, before the builders assign
            // any field, so while this hook is in place that call lands in Nothing instead of the
            // game's Awake.
            HookEndpointManager.Add(method, new Action<Action<SkinDef>, SkinDef>(Nothing));

            // Each builder catches its own exceptions, so one failing skin does not stop the later
            // ones, and the hook is always removed below.
            AddHuntressBodyElvitroSkinDefSkin();
            AddBandit2BodySidekicoSkinDefSkin();
            AddCommandoBodyMichaelSkinDefSkin();
            AddMercBodyBaltoSkinDefSkin();

            // Removal works with a fresh delegate because delegates to the same static method
            // compare equal; after this, SkinDef instances created anywhere run the game's Awake
            // again.
            HookEndpointManager.Remove(method, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        /// <summary>
        /// Adds one skin to the Huntress body. Lookup failures (no prefab, ModelLocator or
        /// ModelSkinController) only log a warning and return. Errors while setting fields surface
        /// as FieldException and are logged with the field label. Nothing is attached to the
        /// controller or catalog until every field has been set.
        /// </summary>
        private static void AddHuntressBodyElvitroSkinDefSkin()
        {
            string bodyPrefabName = "HuntressBody";
            string skinName = ElvitroSkinDefSkinName;
            try
            {
                // Looks the prefab up by its catalog name; a missing body returns a null or
                // destroyed object, which fails the Unity truthiness check below.
                GameObject bodyPrefab = FindBodyPrefab(bodyPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                // A null modelTransform throws here and is reported by the generic catch at the
                // end of the method.
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // Passing true includes inactive renderers, so the fixed indices used below count
                // every renderer under the model, in hierarchy order. An index past the end throws
                // inside TryCatchThrow and is reported as that field.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                // With the Awake hook active, this yields a SkinDef whose game-side Awake has not
                // run.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                #region ElvitroSkinDef

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(ElvitroSkinDefIconPath));
                skin.name = skinName;
                skin.nameToken = ElvitroSkinDefSkinNameToken;
                skin.rootObject = model;
                // Builds on the controller's first skin; an empty skins array throws here and is
                // reported as "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                // Picks the first unlockable whose cachedName matches, or leaves unlockableDef
                // null when none matches.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = RoR2.ContentManagement.ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Elvitro"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] { });
                // A single entry gives renderer 10 the bundle material that ReplaceShaders already
                // switched to HGStandard, with shadow casting turned off.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                     {
                         new CharacterModel.RendererInfo
                         {
                             defaultMaterial = assetBundle.LoadAsset<Material>(ElvitroSkinDefMat),
                             defaultShadowCastingMode = ShadowCastingMode.Off,
                             ignoreOverlays = false,
                             renderer = renderers[10],
                         }
                     });
                // Renderer 10 gets the bundle mesh, while renderer 11 is listed with no mesh
                // assigned.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                     {
                         new SkinDef.MeshReplacement
                         {
                             mesh = null,
                             renderer = renderers[11],
                         },
                         new SkinDef.MeshReplacement
                         {
                             mesh = assetBundle.LoadAsset<Mesh>(ElvitroSkinDefMesh),
                             renderer = renderers[10],
                         }
                     });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[] { });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { });

                #endregion

                // Array.Resize allocates a new array and rebinds the controller's field to it, so
                // the new skin takes the last slot. For example, a body with 3 skins grows to 4
                // and the new skin lands at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // BodyCatalog.skins still points at the old array after the resize, so its entry
                // for this body is replaced with the grown one.
                skins[(int)FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                // Reports the field label from the FieldException message, then logs the original
                // exception separately.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Reached for failures outside TryCatchThrow, such as a null modelTransform, the
                // resize or the body-index lookup.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Same flow as the Huntress builder, applied to the Bandit2 body with its own renderer
        /// indices.
        /// </summary>
        private static void AddBandit2BodySidekicoSkinDefSkin()
        {
            string bodyPrefabName = "Bandit2Body";
            string skinName = SidekicoSkinDefSkinName;
            try
            {
                GameObject bodyPrefab = FindBodyPrefab(bodyPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // Indices 0 through 3 and 6 are used below, so this model needs at least seven
                // renderers, counting inactive ones.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                #region SidekicoSkinDef

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(SidekicoSkinDefIconPath));
                skin.name = skinName;
                skin.nameToken = SidekicoSkinDefSkinNameToken;
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = RoR2.ContentManagement.ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Sidekico"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] { });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                     {
                         new CharacterModel.RendererInfo
                         {
                             // Only renderer 2 gets the new material; the other renderers are not
                             // given new material entries by this skin.
                             defaultMaterial = assetBundle.LoadAsset<Material>(SidekicoSkinDefMat),
                             defaultShadowCastingMode = ShadowCastingMode.Off,
                             ignoreOverlays = false,
                             renderer = renderers[2],
                         }
                     });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                     {
                         new SkinDef.MeshReplacement
                         {
                             // Five entries in all: renderer 2 receives the bundle mesh, while
                             // renderers 0, 1, 3 and 6 are listed with no mesh assigned.
                             mesh = null,
                             renderer = renderers[0],
                         },
                         new SkinDef.MeshReplacement
                         {
                             mesh = null,
                             renderer = renderers[1],
                         },
                         new SkinDef.MeshReplacement
                         {
                             mesh = assetBundle.LoadAsset<Mesh>(SidekicoSkinDefMesh),
                             renderer = renderers[2],
                         },
                         new SkinDef.MeshReplacement
                         {
                             mesh = null,
                             renderer = renderers[3],
                         },
                         new SkinDef.MeshReplacement
                         {
                             mesh = null,
                             renderer = renderers[6],
                         }
                     });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[] { });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { });

                #endregion

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                skins[(int)FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Same flow as the Huntress builder for the Commando body, with one renderer changed.
        /// </summary>
        private static void AddCommandoBodyMichaelSkinDefSkin()
        {
            string bodyPrefabName = "CommandoBody";
            string skinName = MichaelSkinDefSkinName;
            try
            {
                GameObject bodyPrefab = FindBodyPrefab(bodyPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                #region MichaelSkinDef

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(MichaelSkinDefIconPath));
                skin.name = skinName;
                skin.nameToken = MichaelSkinDefSkinNameToken;
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = RoR2.ContentManagement.ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Michael"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] { });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                     {
                         new CharacterModel.RendererInfo
                         {
                             // Renderer 6 receives both the bundle material here and the bundle
                             // mesh below; no other renderer is listed.
                             defaultMaterial = assetBundle.LoadAsset<Material>(MichaelSkinDefMat),
                             defaultShadowCastingMode = ShadowCastingMode.Off,
                             ignoreOverlays = false,
                             renderer = renderers[6],
                         }
                     });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                     {
                         new SkinDef.MeshReplacement
                         {
                             mesh = assetBundle.LoadAsset<Mesh>(MichaelSkinDefMesh),
                             renderer = renderers[6],
                         }
                     });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[] { });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { });

                #endregion

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                skins[(int)FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Same flow as the Huntress builder for the Merc body, with one renderer changed.
        /// </summary>
        private static void AddMercBodyBaltoSkinDefSkin()
        {
            string bodyPrefabName = "MercBody";
            string skinName = BaltoSkinDefSkinName;
            try
            {
                GameObject bodyPrefab = FindBodyPrefab(bodyPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                #region BaltoSkinDef

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(BaltoSkinDefIconPath));
                skin.name = skinName;
                skin.nameToken = BaltoSkinDefSkinNameToken;
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = RoR2.ContentManagement.ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Balto"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] { });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                     {
                         new CharacterModel.RendererInfo
                         {
                             // Renderer 3 receives both the bundle material here and the bundle
                             // mesh below, so the model needs at least four renderers.
                             defaultMaterial = assetBundle.LoadAsset<Material>(BaltoSkinDefMat),
                             defaultShadowCastingMode = ShadowCastingMode.Off,
                             ignoreOverlays = false,
                             renderer = renderers[3],
                         }
                     });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                     {
                         new SkinDef.MeshReplacement
                         {
                             mesh = assetBundle.LoadAsset<Mesh>(BaltoSkinDefMesh),
                             renderer = renderers[3],
                         }
                     });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[] { });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { });

                #endregion

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                skins[(int)FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Runs one field assignment and rethrows any exception as a FieldException labelled with
        /// message, which lets the caller's catch name the field. A null action simply does
        /// nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                // The original exception becomes InnerException, so its type and stack trace are
                // kept for the LogError call in the builders.
                throw new FieldException(message, e);
            }
        }
    }
}
