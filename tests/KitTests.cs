// The kit's jobs (8-10 of shared/jobs.md) and the Reflect and Try rules the draft rests on.
using System;
using System.Collections.Generic;
using AGDKit;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class KitTests : HostTest
    {
        /// <summary>
        /// The clip names are the slot names, and Anim.Clip and Anim.Override look slots up by
        /// these names.
        /// </summary>
        private readonly AnimationClip _idle = new AnimationClip { name = Anim.Slots.Idle };
        private readonly AnimationClip _aim = new AnimationClip { name = Anim.Slots.Aim };
        private readonly AnimationClip _lanternIdle = new AnimationClip { name = "Lantern_Idle" };
        private readonly AnimatorOverrideController _held;

        /// <summary>
        /// Each test gets a one-player host and a held item whose controller overrides Idle but
        /// leaves Aim as it was.
        /// </summary>
        public KitTests()
        {
            Start(new[] { "A" });
            _held = new AnimatorOverrideController(new RuntimeAnimatorController { animationClips = new[] { _idle, _aim } });
            _held.ApplyOverrides(new[] { new KeyValuePair<AnimationClip, AnimationClip>(_idle, _lanternIdle) });
            // An Item on a GameObject named "Lantern" gives Anim.Clip("Lantern", …) a controller
            // to read.
            new GameObject("Lantern").AddComponent<Items.Item>().OverrideController = _held;
        }

        [Fact]
        public void ClipGivesTheOverrideOfASlotOrNullWithAWarning()
        {
            Assert.Same(_lanternIdle, Anim.Clip("Lantern", Anim.Slots.Idle));
            // A slot with no override yields the controller's original clip.
            Assert.Same(_aim, Anim.Clip("Lantern", Anim.Slots.Aim));
            Assert.Null(Anim.Clip("Torch", Anim.Slots.Idle));
            Assert.Null(Anim.Clip("Lantern", Anim.Slots.Use));
            Assert.Contains("Warning: [GentlemensDraft] Anim.Clip: no item/controller Torch", Log.ToString());
            Assert.Contains("Warning: [GentlemensDraft] Anim.Clip: slot " + Anim.Slots.Use + " not found on Lantern", Log.ToString());
        }

        [Fact]
        public void OverrideSwapsNamedSlotsKeepsNullOnesAndWarnsOfUnknownOnes()
        {
            AnimationClip raise = new AnimationClip { name = "Lantern_Raise" };
            // Aim is remapped, a null clip for Idle keeps its existing override, and "Wave"
            // matches no slot.
            AnimatorOverrideController oc = Anim.Override(_held, new Dictionary<string, AnimationClip>
            {
                { Anim.Slots.Aim, raise }, { Anim.Slots.Idle, null }, { "Wave", raise },
            }, "Lantern raised");
            List<KeyValuePair<AnimationClip, AnimationClip>> ov = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            oc.GetOverrides(ov);
            Assert.Equal(new[] { new KeyValuePair<AnimationClip, AnimationClip>(_idle, _lanternIdle), new KeyValuePair<AnimationClip, AnimationClip>(_aim, raise) }, ov);
            Assert.Equal("Lantern raised", oc.name);
            // Anim.Clip on the item still returns the original Aim clip, so Override returned a
            // new controller and left _held unchanged.
            Assert.Same(_aim, Anim.Clip("Lantern", Anim.Slots.Aim));
            Assert.Contains("Anim.Override: unknown slot Wave", Log.ToString());
        }

        [Fact]
        public void SpinBobAndGlowAnimateTheirObjects()
        {
            var (spin, bob, material) = Example.Program.RunEffects(0.25f);
            // (0, 0.71, 0, 0.71) is the quaternion for a 90 degree turn about Y, since sin 45° and
            // cos 45° are both about 0.707.
            Assert.Equal("(0.00, 0.71, 0.00, 0.71)", spin.transform.localRotation.ToString());
            // The bob is expected to follow a sine with 0.05 amplitude at 1.5 cycles per second,
            // checked to 4 decimal places.
            Assert.Equal(0.05f * Mathf.Sin(Time.time * 1.5f * Mathf.PI * 2f), bob.transform.localPosition.y, 4);
            Assert.True(material.IsKeywordEnabled("_EMISSION"));
            // The glow's green channel is expected to swing between 0.5 and 2 once per second.
            Assert.Equal(Mathf.Lerp(0.5f, 2f, 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f)), material.GetColor("_EmissionColor").g, 4);
        }

        /// <summary>
        /// The members are private and declared on a base class, so reading them through Derived
        /// needs a lookup that searches base types.
        /// </summary>
        private class Base
        {
#pragma warning disable CS0414 // read and written by reflection only
            private int _hidden = 1;
#pragma warning restore CS0414
            private string Secret { get; set; } = "s";
        }
        private class Derived : Base { }

        [Fact]
        public void ReflectReachesNonPublicMembersOfABaseType()
        {
            Derived d = new Derived();
            Reflect.Set(d, "_hidden", 2);
            Reflect.Set(d, "Secret", "t");
            Assert.Equal(2, Reflect.Get<int>(d, "_hidden"));
            Assert.Equal("t", Reflect.Get<string>(d, "Secret"));
            Assert.True(Reflect.Has(d, "Secret"));
            Assert.False(Reflect.Has(d, "Missing"));
            // A member that does not exist reads as the type's default and does not throw.
            Assert.Equal(0, Reflect.Get<int>(d, "Missing"));
        }

        [Fact]
        public void TryLogsAFailureAndGoesOn()
        {
            // Try catches the exception, logs the step name with the exception type and message,
            // and returns, so the test goes on.
            Kit.Try("step", () => throw new InvalidOperationException("broken"));
            Assert.Contains("Error: [GentlemensDraft] step failed: InvalidOperationException: broken", Log.ToString());
        }
    }
}
