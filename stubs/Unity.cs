// Stand-in for the Unity engine (UnityEngine and its AddressableAssets, Rendering and SceneManagement namespaces):
// plain objects with only the members that CaldeVo and its example call; nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Only a null test in this stub; Unity's also counts a destroyed object as false.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        // Calls a message method such as Awake or Start, public or not, as the engine does.
        internal static void SendMessage(object target, string methodName)
        {
            MethodInfo method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        private Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Runs the new component's Awake and Start, as the engine does before the first frame.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            SendMessage(component, "Awake");
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        // This object's components, then each child's, depth first in hierarchy order.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    // The bundle is a text file naming its assets, one a line; each asset is a blank object of that name.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                string assetName = line.Trim();
                if (assetName.Length > 0)
                {
                    bundle.assets[assetName] = null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assets.TryGetValue(name, out Object asset))
            {
                return null;
            }
            if (asset == null)
            {
                asset = new T { name = name };
                assets[name] = asset;
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>
        /// Each call makes a new blank object named by the key; Addressables loads the asset stored
        /// under that key.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object, new()
        {
            return new AsyncOperationHandle<T>(new T { name = key });
        }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }
}

namespace UnityEngine.SceneManagement
{
    // CaldeVo.cs names this namespace in a using and calls nothing in it; this type only makes the namespace exist.
    public static class SceneManager
    {
    }
}
