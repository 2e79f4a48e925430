/*
 * Draws the shred-range marker. Create makes a host object holding 64 collider-less cube dashes
 * that share one static material. LateUpdate then sets every dash on the circle each frame and
 * drops it onto whatever ground a downward raycast finds below.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PritaNex
{
    /// A dashed ring of small flat boxes laid along a circle, following the ground
    /// below it. All dashes share one material.
    internal class RadiusRing : MonoBehaviour
    {
        internal float Radius;
        private Vector3 _center;
        /// <summary>
        /// Shared by every ring and created on the first Create, then reused by later rings.
        /// </summary>
        private static Material _mat;
        private readonly List<Transform> _dashes = new List<Transform>();
        private const int Count = 64;
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");

        internal static RadiusRing Create(Vector3 center, float radius)
        {
            var host = new GameObject("PritaNex_RadiusRing");
            var ring = host.AddComponent<RadiusRing>();
            ring._center = center;
            ring.Radius = radius;
            if (_mat == null)
            {
                // The first shader that Shader.Find can locate is used, tried in this order.
                _mat = new Material(
                    Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"))
                { color = new Color(1f, 0.75f, 0.25f, 0.85f), name = "pritanex_ring" };
            }
            for (int i = 0; i < Count; i++)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Without its collider a dash does not block movement.
                Destroy(d.GetComponent<Collider>());
                d.name = "dash";
                d.transform.SetParent(host.transform, false);
                var mr = d.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                ring._dashes.Add(d.transform);
            }
            // Calling LateUpdate directly places the dashes at once, so they never show at the
            // host's origin before the first frame.
            ring.LateUpdate();
            return ring;
        }

        private void LateUpdate()
        {
            // Each dash gets 55% of its arc, leaving gaps: radius 10 gives an arc of about 0.98
            // and a dash about 0.54 long.
            float arc = Mathf.PI * 2f * Radius / Count;
            for (int i = 0; i < _dashes.Count; i++)
            {
                // The half-step offset centres dash i in its slot.
                float a = (i + 0.5f) / Count * Mathf.PI * 2f;
                Vector3 p = _center + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * Radius;
                // The ray starts 3 units above the circle point and reaches 8 down, so ground from
                // 3 above to 5 below is found; with no hit the dash keeps the centre's height.
                if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 8f, GroundMask,
                                    QueryTriggerInteraction.Ignore))
                    p.y = hit.point.y;
                var t = _dashes[i];
                t.position = p + Vector3.up * 0.06f;
                // (cos a, 0, -sin a) is the circle's tangent at angle a, so each dash's long Z
                // side follows the circle.
                t.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)));
                t.localScale = new Vector3(0.08f, 0.04f, arc * 0.55f);
            }
        }
    }
}
