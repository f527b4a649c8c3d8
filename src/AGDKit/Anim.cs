/*
 * Reads and rebuilds the animation overrides of game items, matching slots by the name of the
 * original clip each override replaces. Slots holds those names so callers don't spell them out.
 * Clip finds an item through the kit and returns what its override controller maps a slot to.
 * Override copies a controller's overrides into a new controller with chosen slots swapped. Lookup
 * misses only log a warning, so callers must handle a null clip.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AGDKit
{
    public static class Anim
    {
        // Clip slot names on the item controllers; rename them here, not at call sites.
        public static class Slots
        {
            public const string Idle = "root|Idle-NonOrnate";
            public const string Move = "root|ForwardMovement(ArmsTest2)";
            public const string Aim = "Aiming_NoItem";
            public const string Use = "Using_NoItem";
            public const string UsePhase2 = "UsingPhase2_NoItem";
            public const string UsePhase3 = "UsingPhase3_NoItem";
        }

        // The clip currently mapped to a slot on a game item (its held-state override).
        public static AnimationClip Clip(string itemName, string slot)
        {
            Items.Item item = Kit.FindItem(itemName);
            if (item == null || item.OverrideController == null)
            {
                Kit.Warn("Anim.Clip: no item/controller " + itemName);
                return null;
            }
            List<KeyValuePair<AnimationClip, AnimationClip>> ov = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            item.OverrideController.GetOverrides(ov);
            foreach (KeyValuePair<AnimationClip, AnimationClip> p in ov)
                if (p.Key != null && p.Key.name == slot) return p.Value ?? p.Key;
            Kit.Warn("Anim.Clip: slot " + slot + " not found on " + itemName);
            return null;
        }

        // Returns a new override controller with the named slots replaced by the given clips.
        public static AnimatorOverrideController Override(AnimatorOverrideController baseOc, Dictionary<string, AnimationClip> slots, string name)
        {
            // The new controller wraps the same base runtime controller; baseOc's own overrides
            // stay unchanged.
            AnimatorOverrideController oc = new AnimatorOverrideController(baseOc.runtimeAnimatorController);
            oc.name = name;
            List<KeyValuePair<AnimationClip, AnimationClip>> ov = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            baseOc.GetOverrides(ov);
            for (int i = 0; i < ov.Count; i++)
            {
                AnimationClip replacement;
                // With slots {"Aiming_NoItem" → clipX}, the pair keyed by the clip of that name
                // gets clipX; a null replacement keeps the existing override.
                if (ov[i].Key != null && slots.TryGetValue(ov[i].Key.name, out replacement) && replacement != null)
                    ov[i] = new KeyValuePair<AnimationClip, AnimationClip>(ov[i].Key, replacement);
            }
            oc.ApplyOverrides(ov);
            // Names that match no slot change nothing and are only reported.
            foreach (string slot in slots.Keys)
                if (!ov.Any(p => p.Key != null && p.Key.name == slot))
                    Kit.Warn("Anim.Override: unknown slot " + slot);
            return oc;
        }
    }
}
