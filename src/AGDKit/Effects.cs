/*
 * Three standalone components that animate their own object each frame from Time.time and need
 * nothing else in the scene. Spin turns the object about a local axis, Bob moves it along a sine
 * wave around its start position, and Glow pulses a material's emission between two strengths.
 */
using UnityEngine;

namespace AGDKit
{
    // Small, dependency-free visual effects: a spinning node, a bobbing node and a pulsing glow.
    public class Spin : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float Speed = 360f; // degrees per second
        private void Update() { transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self); }
    }

    public class Bob : MonoBehaviour
    {
        public Vector3 Direction = Vector3.up;
        public float Amplitude = 0.05f;
        public float Frequency = 1.5f;
        private Vector3 _start;
        private void Awake() { _start = transform.localPosition; }
        private void Update()
        {
            // The start position is captured in Awake, so other moves to localPosition are
            // overwritten. With the defaults, the object swings ±0.05 at 1.5 cycles per second.
            transform.localPosition = _start + Direction * (Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f) * Amplitude);
        }
    }

    // Pulse a material's emission, so the object reads as lit even in the dark.
    public class Glow : MonoBehaviour
    {
        public Color Color = Color.cyan;
        public float Min = 0.5f;
        public float Max = 2f;
        public float Frequency = 1f;
        private Material _material;
        private void Awake()
        {
            Renderer r = GetComponent<Renderer>();
            // Renderer.material gives this renderer its own material copy, so other objects
            // sharing the material don't glow.
            if (r != null) { _material = r.material; _material.EnableKeyword("_EMISSION"); }
        }
        private void Update()
        {
            if (_material == null) return;
            // The sine term runs from 0 to 1, so k sweeps from Min to Max: with the defaults, from
            // 0.5 to 2 once per second.
            float k = Mathf.Lerp(Min, Max, 0.5f + 0.5f * Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f));
            _material.SetColor("_EmissionColor", Color * k);
        }
        // The material copy is this component's own, so it goes with it.
        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
