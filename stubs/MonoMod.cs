// Replacement for MonoMod's HookEndpointManager (MonoMod.RuntimeDetour.HookGen): hooks a method by a real detour,
// handed on to Lib.Harmony. Only the net10.0 build detours; the netstandard2.0 build is there for the plug-in to compile against.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooksByMethod = new Dictionary<MethodBase, List<Delegate>>();

        // The method whose next call runs its original body: set by the innermost orig.
        [ThreadStatic]
        private static MethodBase passThrough;

        // From now on a call of method runs hook(orig, self), the last hook added outermost.
        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooksByMethod.TryGetValue(method, out List<Delegate> hooks))
            {
                hooks = new List<Delegate>();
                hooksByMethod[method] = hooks;
                Detour(method, true);
            }
            hooks.Add(hook);
        }

        // Takes off a hook equal to the one given; with none left, the method runs as it was.
        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooksByMethod.TryGetValue(method, out List<Delegate> hooks) && hooks.Remove(hook) && hooks.Count == 0)
            {
                hooksByMethod.Remove(method);
                Detour(method, false);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            if (__originalMethod.Equals(passThrough))
            {
                passThrough = null;
                return true;
            }
            CallHook(__originalMethod, __instance, hooksByMethod[__originalMethod].Count - 1);
            return false;
        }

        private static void CallHook(MethodBase method, object self, int index)
        {
            try
            {
                if (index < 0)
                {
                    passThrough = method;
                    method.Invoke(self, null);
                    return;
                }
                Delegate hook = hooksByMethod[method][index];
                Action<object> next = target => CallHook(method, target, index - 1);
                Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
                hook.DynamicInvoke(Delegate.CreateDelegate(origType, next.Target, next.Method), self);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

#if NET
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");

        private static void Detour(MethodBase method, bool on)
        {
            if (on)
            {
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            else
            {
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }
#else
        private static void Detour(MethodBase method, bool on)
        {
            throw new PlatformNotSupportedException("Hooks run on the net10.0 build of the stubs");
        }
#endif
    }
}
