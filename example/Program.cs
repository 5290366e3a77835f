using System;
using RoR2;
using UnityEngine;

namespace CaldeVo.Example
{
    // The host's part, as Risk of Rain 2 and BepInEx do it, on the stand-ins in stubs/.
    public static class Host
    {
        // A survivor's body: a ModelLocator pointing at its model, which has one default skin and rendererCount renderers.
        public static GameObject BuildBody(string bodyName, int rendererCount)
        {
            GameObject body = new GameObject(bodyName);
            GameObject model = new GameObject($"mdl{bodyName}");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            model.AddComponent<ModelSkinController>().skins = new SkinDef[]
            {
                new SkinDef { name = $"{bodyName}DefaultSkin", nameToken = "DEFAULT_SKIN", rootObject = model }
            };
            // The model itself has no renderer, so renderer i of the model in hierarchy order is
            // Part{i}.
            for (int i = 0; i < rendererCount; i++)
            {
                GameObject part = new GameObject($"{model.name}Part{i}");
                part.transform.SetParent(model.transform);
                part.AddComponent<Renderer>();
            }
            return body;
        }

        // The four survivors that CaldeVo skins, with enough renderers for the indices that it uses.
        public static GameObject[] BuildBodies()
        {
            return new GameObject[]
            {
                BuildBody("HuntressBody", 12),
                BuildBody("Bandit2Body", 7),
                BuildBody("CommandoBody", 7),
                BuildBody("MercBody", 4)
            };
        }

        // Hands the bodies to the catalog, loads the plug-in as BepInEx does, readies the catalog and loads English.
        public static Language Run(GameObject[] bodies)
        {
            // Must come before the plug-in loads: this replaces the availability, so callbacks
            // queued on the old one would never run.
            BodyCatalog.SetBodyPrefabs(bodies);
            // AddComponent runs Awake and Start at once, so the plug-in starts on this line.
            new GameObject("BepInEx_Manager").AddComponent<CaldeVoPlugin>();
            // Runs the callbacks queued so far, once; any queued after this run at once.
            BodyCatalog.availability.MakeAvailable();
            Language english = new Language();
            english.LoadStrings();
            return english;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            GameObject[] bodies = Host.BuildBodies();
            Language english = Host.Run(bodies);
            foreach (GameObject body in bodies)
            {
                Console.WriteLine($"{body.name}:");
                foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
                {
                    Console.WriteLine($"  {skin.name}: {skin.nameToken} = \"{english.GetLocalizedStringByToken(skin.nameToken)}\", icon {skin.icon?.name ?? "none"}, unlockable {skin.unlockableDef?.cachedName ?? "none"}");
                    // The default skin is made without renderer infos or mesh replacements, so
                    // both can be null.
                    foreach (CharacterModel.RendererInfo info in skin.rendererInfos ?? new CharacterModel.RendererInfo[0])
                    {
                        Console.WriteLine($"    renderer {info.renderer.gameObject.name}: material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
                    }
                    foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements ?? new SkinDef.MeshReplacement[0])
                    {
                        Console.WriteLine($"    mesh on {replacement.renderer.gameObject.name}: {replacement.mesh?.name ?? "none"}");
                    }
                }
            }
        }
    }
}
