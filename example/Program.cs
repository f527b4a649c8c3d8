/*
 * The README's start command: plays one round's card phase with the mod loaded, prints the draft's
 * history, shows the kit's animation helpers and effects as another mod would use them, and unloads.
 * Usage: Example NAME... [--winner NAME]... [--cards N] [--chaos] [--idle NAME] [--leaves NAME]
 */
using System;
using System.Collections.Generic;
using AGDKit;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            List<string> names = new List<string>(), winners = new List<string>();
            string idle = null, leaves = null;
            int cards = 1;
            bool chaos = false;
            // Each option that takes a value reads the next argument through ++i, so such an
            // option given last throws IndexOutOfRangeException. A non-number after --cards makes
            // int.Parse throw. Any other argument, an unknown --flag included, becomes a player
            // name.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--winner": winners.Add(args[++i]); break;
                    case "--cards": cards = int.Parse(args[++i]); break;
                    case "--chaos": chaos = true; break;
                    case "--idle": idle = args[++i]; break;
                    case "--leaves": leaves = args[++i]; break;
                    default: names.Add(args[i]); break;
                }
            }
            // Only player names are required. With no --winner, PlayRound still runs and receives
            // an empty winner list.
            if (names.Count == 0)
            {
                Console.Error.WriteLine("usage: Example NAME... [--winner NAME]... [--cards N] [--chaos] [--idle NAME] [--leaves NAME]");
                return 2;
            }

            // Idle and Leaves are set after the constructor has already joined every player, and
            // Act reads them only during the round. A name that matches no player makes the option
            // do nothing: Player gives null, and no p.name equals it.
            ExampleHost host = new ExampleHost(names, cards, chaos) { Idle = idle, Leaves = leaves };
            // The mod's folder is the executable's own directory, so any file the mod reads from
            // its folder must sit beside the program.
            host.Load(AppContext.BaseDirectory);
            // The round ends when the state is back in WaitingForOpponent or when PlayRound's
            // default limit of 600 s of game time runs out. An Idle player therefore holds the
            // round until that limit.
            host.PlayRound(winners);
            Console.WriteLine("history:");
            foreach (string line in GentlemensDraft.DraftFlow.History) Console.WriteLine("  " + line);
            ShowKit();
            host.Plugin.OnUnload();
            Console.WriteLine("(host) mod unloaded, host object " + (Kit.Host == null ? "gone" : "still there"));
            return 0;
        }

        private static void ShowKit()
        {
            // The base controller's clips are named after the slot names. Only Idle gets an
            // override clip, so Aim starts with no override.
            AnimationClip idle = new AnimationClip { name = Anim.Slots.Idle }, aim = new AnimationClip { name = Anim.Slots.Aim };
            RuntimeAnimatorController baseController = new RuntimeAnimatorController { animationClips = new[] { idle, aim } };
            AnimatorOverrideController held = new AnimatorOverrideController(baseController) { name = "Lantern held" };
            held.ApplyOverrides(new[] { new KeyValuePair<AnimationClip, AnimationClip>(idle, new AnimationClip { name = "Lantern_Idle" }) });
            // The item takes its name from its GameObject, "Lantern", which is the name the
            // lookups below pass. No object named Torch is ever created.
            Items.Item lantern = new GameObject("Lantern").AddComponent<Items.Item>();
            lantern.OverrideController = held;
            Console.WriteLine("Anim.Clip(Lantern, Idle) = " + Anim.Clip("Lantern", Anim.Slots.Idle));
            Console.WriteLine("Anim.Clip(Lantern, Aim) = " + Anim.Clip("Lantern", Anim.Slots.Aim));
            // This call can give null, so the name is read with ?. and a null result prints as
            // "null".
            Console.WriteLine("Anim.Clip(Torch, Idle) = " + (Anim.Clip("Torch", Anim.Slots.Idle)?.name ?? "null"));
            // The new map gives Aim a new clip, sets Idle to null, and adds "Wave", which names no
            // clip of the base controller.
            lantern.OverrideController = Anim.Override(held, new Dictionary<string, AnimationClip>
            {
                { Anim.Slots.Aim, new AnimationClip { name = "Lantern_Raise" } }, { Anim.Slots.Idle, null }, { "Wave", new AnimationClip() },
            }, "Lantern raised");
            Console.WriteLine("after Anim.Override: Aim = " + Anim.Clip("Lantern", Anim.Slots.Aim) + ", Idle = " + Anim.Clip("Lantern", Anim.Slots.Idle));

            // With Engine.Run's default step of 0.05 s, 0.25 s makes five ticks: t runs 0, 0.05,
            // 0.10, 0.15, 0.20, and then 0.25 fails the test t < 0.2499. Time.time keeps counting
            // on from where the round left it.
            var (spin, bob, material) = RunEffects(0.25f);
            Console.WriteLine("after 0.25 s: spin rotation " + spin.transform.localRotation + ", bob position " + bob.transform.localPosition
                + ", glow " + material.GetColor("_EmissionColor"));
        }

        /// <summary>Spin, Bob and Glow on three new objects, run for some seconds of frames.</summary>
        public static (Spin, Bob, Material) RunEffects(float seconds)
        {
            Spin spin = new GameObject("Spinner").AddComponent<Spin>();
            Bob bob = new GameObject("Bobber").AddComponent<Bob>();
            GameObject lamp = new GameObject("Lamp");
            // The renderer creates this material the first time it is read and returns the same
            // instance afterwards. Glow is added later and finds the material already in place.
            Material material = lamp.AddComponent<Renderer>().material;
            lamp.AddComponent<Glow>();
            // Every live behaviour ticks here, not only the three new ones. The session and the
            // DisputeManager left over from the round update as well.
            Engine.Run(seconds);
            return (spin, bob, material);
        }
    }
}
