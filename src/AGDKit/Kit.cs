/*
 * The kit's core: the mod's id and its Host object, one-line logging prefixed with the mod id,
 * Try for steps that may fail without stopping the caller, shutdown callbacks, and item lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AGD.ModAPI;
using UnityEngine;

namespace AGDKit
{
    public static class Kit
    {
        private static readonly List<Action> _onShutdown = new List<Action>();
        public static string ModId { get; private set; }
        // The object the mod's components live on.
        public static GameObject Host { get; private set; }

        public static void Init(IModContext context)
        {
            ModId = context.ModId;
            ModOptions.Folder = context.ModFolder;
            Host = new GameObject(ModId + " host");
        }

        public static void Log(string message) { Debug.Log("[" + ModId + "] " + message); }
        public static void Warn(string message) { Debug.LogWarning("[" + ModId + "] " + message); }
        public static void Error(string message) { Debug.LogError("[" + ModId + "] " + message); }

        public static void Try(string name, Action action)
        {
            try { action(); }
            catch (Exception e) { Error(name + " failed: " + e.GetType().Name + ": " + e.Message); }
        }

        public static void OnShutdown(Action callback) { _onShutdown.Add(callback); }

        // Runs every callback, even after one fails, then forgets them and destroys Host.
        public static void Shutdown()
        {
            foreach (Action callback in _onShutdown.ToArray()) Try("shutdown", callback);
            _onShutdown.Clear();
            if (Host != null) UnityEngine.Object.Destroy(Host);
            Host = null;
        }

        // Searches every loaded item, in the scene or not.
        public static Items.Item FindItem(string name)
        {
            return Resources.FindObjectsOfTypeAll<Items.Item>().FirstOrDefault(i => i != null && i.name == name);
        }
    }
}
