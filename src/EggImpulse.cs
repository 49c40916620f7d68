/*
 * Applies one sideways velocity change to a single player rigidbody, or returns a "skipped:"
 * reason instead. Apply first resolves the body, either from an exact hierarchy path or from
 * Player-tagged objects checked against the Cinemachine camera target. It then measures the body's
 * colliders and probes nearby surfaces for support and for blocking contacts. The push direction
 * is the camera's right vector flattened onto the ground plane or the gravity plane. The impulse
 * is applied only after sweep tests find the path clear, and the returned string tells the caller
 * what happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ValvoDex.EggingOn
{
    /// <summary>Applies one local unbalancing impulse, or explains a safe skip.</summary>
    public sealed class EggImpulse
    {
        public string Apply(float strength, string eggPath)
        {
            const float MaxSpeed = 3.0f;          // m/s after the impulse.
            const float IdealStep = 0.45f;        // colliders cannot skip deeply inside a wall.
            // Strength must lie in (0, 1]. NaN fails the comparison and is rejected as well.
            if (!(strength > 0f && strength <= 1f)) return "skipped: invalid strength";
            if (Time.timeScale <= 0f || Time.fixedDeltaTime <= 0f) return "skipped: physics paused";
            string eggReason;
            Rigidbody body = ResolveBody(eggPath, out eggReason);
            if (body == null) return "skipped: " + eggReason + CandidateHints();
            if (body.isKinematic || !body.detectCollisions) return "skipped: egg physics inactive";
            Vector3 outward = -Physics.gravity.normalized;
            if (outward.sqrMagnitude < 0.9f) return "skipped: gravity direction unavailable";

            List<Collider> bodyParts = new List<Collider>();
            float radius = 0f;
            // Only enabled, non-trigger colliders owned by this body are measured. The penetration
            // queries below work on these primitive and convex shapes, so any other shape aborts.
            foreach (Collider part in body.GetComponentsInChildren<Collider>())
            {
                if (!part.enabled || part.isTrigger || part.attachedRigidbody != body) continue;
                MeshCollider mesh = part as MeshCollider;
                if (!(part is SphereCollider || part is CapsuleCollider || part is BoxCollider) &&
                    !(mesh != null && mesh.convex)) return "skipped: unsupported egg collider";
                bodyParts.Add(part);
                Vector3 extents = part.bounds.extents;
                // The radius is the largest, across all parts, of each part's smallest world-space
                // half-extent. For example, box extents (0.3, 0.2, 0.25) contribute 0.2.
                radius = Math.Max(radius, Math.Min(extents.x, Math.Min(extents.y, extents.z)));
            }
            if (radius <= 0.0001f) return "skipped: no solid egg collider";
            // The body may move at most 45% of that radius per physics step. Example: a radius of
            // 0.2 with fixedDeltaTime 0.02 gives 0.45*0.2/0.02 = 4.5, so the 3 m/s cap wins. A
            // radius of 0.05 gives 1.125 m/s.
            float limited = Math.Min(MaxSpeed, IdealStep * radius / Time.fixedDeltaTime);
            // Room is the speed that can still be added. A body already at or above the limit is
            // skipped rather than slowed.
            float room = limited - body.velocity.magnitude;
            if (room <= 0.001f) return "skipped: egg already at speed limit";

            // The probe is 12% of the radius, capped at 2.5 cm. A radius of 0.1 gives 0.012.
            float probe = Math.Min(0.025f, 0.12f * radius);
            Vector3 support = default(Vector3);
            Vector3 supportVelocity = default(Vector3);
            List<Vector3> obstacleNormals = new List<Vector3>();
            foreach (Collider part in bodyParts)
            {
                Bounds box = part.bounds;
                // A world-aligned box around each part, grown by the probe, gathers candidate
                // contacts. The body's own colliders, ignored layer pairs and ignored collider
                // pairs are then skipped.
                Collider[] nearby = Physics.OverlapBox(box.center, box.extents + Vector3.one * probe,
                    Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                foreach (Collider other in nearby)
                {
                    if (other.attachedRigidbody == body || Physics.GetIgnoreLayerCollision(part.gameObject.layer,
                        other.gameObject.layer) || Physics.GetIgnoreCollision(part, other)) continue;
                    Vector3 normal;
                    float depth;
                    // A present overlap deeper than a quarter of the radius aborts. Shallower
                    // contacts are kept as obstacle normals, to be tested against the chosen
                    // direction.
                    if (Overlap(part, part.transform.position, other, out normal, out depth))
                    {
                        if (depth > radius * 0.25f) return "skipped: shell deeply overlapping a surface";
                        obstacleNormals.Add(normal);
                    }
                    // Shifting the part by the probe along gravity finds what lies just beneath
                    // it. Only normals with an upward dot above 0.45 qualify, and the most
                    // upward-facing one wins. The velocity of its rigidbody at the part's centre
                    // is recorded with it.
                    if (Overlap(part, part.transform.position - outward * probe, other, out normal, out depth) &&
                        Vector3.Dot(normal, outward) > Math.Max(0.45f, Vector3.Dot(support, outward)))
                    {
                        support = normal;
                        Rigidbody otherBody = other.attachedRigidbody;
                        supportVelocity = otherBody == null ? Vector3.zero : otherBody.GetPointVelocity(box.center);
                    }
                }
            }
            // A moving platform contributes its own velocity; steep or external contacts do not.
            bool grounded = support.sqrMagnitude > 0.5f &&
                Vector3.Dot(body.velocity - supportVelocity, support) <= 0.35f;
            Vector3 guide = grounded ? support : outward;
            Camera camera = Camera.main;
            // Without a main camera, world X is used. If the vector projects to nearly zero on the
            // guide plane, normalizing fails the length check and the impulse is skipped.
            Vector3 forward = Vector3.ProjectOnPlane(camera == null ? Vector3.right : camera.transform.right, guide).normalized;
            // Any component above 0.001 on a frozen position axis cancels the impulse.
            if (forward.sqrMagnitude < 0.9f || AxisLocked(body.constraints, forward)) return "skipped: impulse direction constrained";
            foreach (Vector3 obstacle in obstacleNormals)
                if (Vector3.Dot(forward, obstacle) < -0.04f) return "skipped: shell touching an obstacle";

            // Airborne input stays visibly awkward rather than becoming a flight-control assist.
            float speed = Math.Min(room, grounded ? strength : strength * 0.35f);
            Vector3 target = body.velocity + forward * speed;
            // The first sweep covers the added displacement along the impulse. The second covers a
            // full step along the resulting velocity. Each sweep is extended by the probe
            // distance.
            if (Blocked(body, forward, speed * Time.fixedDeltaTime + probe, forward) ||
                target.sqrMagnitude > 0.000001f && Blocked(body, target.normalized,
                target.magnitude * Time.fixedDeltaTime + probe, forward)) return "skipped: obstacle in impulse path";
            // Impulse mode with mass*speed changes the velocity by exactly speed along forward.
            body.AddForce(forward * (body.mass * speed), ForceMode.Impulse);
            return string.Format(CultureInfo.InvariantCulture, "applied: {0} impulse, {1:0.###} m/s, {2}", grounded ? "grounded" : "airborne", speed, HierarchyPath(body.transform));
        }

        /// <summary>
        /// Tests the part as if it stood at the given position, with the other collider at its
        /// actual pose.
        /// </summary>
        private static bool Overlap(Collider part, Vector3 position, Collider other, out Vector3 normal, out float depth)
        {
            return Physics.ComputePenetration(part, position, part.transform.rotation,
                other, other.transform.position, other.transform.rotation, out normal, out depth);
        }

        /// <summary>
        /// Only foreign hits whose normal opposes the impulse count, so a floor grazed during the
        /// sweep does not block it.
        /// </summary>
        private static bool Blocked(Rigidbody body, Vector3 sweep, float distance, Vector3 impulse)
        {
            foreach (RaycastHit hit in body.SweepTestAll(sweep, distance, QueryTriggerInteraction.Ignore))
                if (hit.collider != null && hit.collider.attachedRigidbody != body &&
                    Vector3.Dot(impulse, hit.normal) < -0.04f) return true;
            return false;
        }

        private static bool AxisLocked(RigidbodyConstraints constraints, Vector3 direction)
        {
            return (constraints & RigidbodyConstraints.FreezePositionX) != 0 && Math.Abs(direction.x) > 0.001f ||
                (constraints & RigidbodyConstraints.FreezePositionY) != 0 && Math.Abs(direction.y) > 0.001f ||
                (constraints & RigidbodyConstraints.FreezePositionZ) != 0 && Math.Abs(direction.z) > 0.001f;
        }

        /// <summary>
        /// With EggPath set, exactly one rigidbody's full path must match. Leading slashes are
        /// normalized, so "Egg" and "/Egg" both become "/Egg". Without EggPath, the Player tag is
        /// consulted first and then the camera target.
        /// </summary>
        private static Rigidbody ResolveBody(string eggPath, out string reason)
        {
            Rigidbody selected = null;
            if (!string.IsNullOrEmpty(eggPath))
            {
                string wanted = "/" + eggPath.TrimStart('/');
                reason = "egg path not found: " + wanted;
                foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
                    if (HierarchyPath(body.transform) == wanted)
                    {
                        if (selected != null) { reason = "egg path is ambiguous: " + wanted; return null; }
                        selected = body;
                    }
                return selected;
            }
            // Each Player-tagged object maps to the nearest rigidbody at or above it, or else to
            // its single child rigidbody. All tagged objects must agree on one body.
            foreach (GameObject holder in GameObject.FindGameObjectsWithTag("Player"))
            {
                Rigidbody candidate = holder.GetComponentInParent<Rigidbody>();
                if (candidate == null)
                {
                    Rigidbody[] bodies = holder.GetComponentsInChildren<Rigidbody>();
                    if (bodies.Length != 1) { reason = "Player tag has no unique rigidbody"; return null; }
                    candidate = bodies[0];
                }
                if (selected != null && selected != candidate) { reason = "multiple Player bodies"; return null; }
                selected = candidate;
            }
            bool cameraAmbiguous;
            Rigidbody cameraBody = CameraBody(out cameraAmbiguous);
            // If the camera target disagrees with the tag result, or Follow and LookAt sit on
            // different bodies, the lookup aborts rather than guessing.
            if (cameraAmbiguous || selected != null && cameraBody != null && selected != cameraBody)
            {
                reason = "gameplay camera and player targets are ambiguous";
                return null;
            }
            // The camera target on its own is accepted only if it or an ancestor carries one of
            // the player-like names.
            if (selected == null && cameraBody != null && HasPlayerName(cameraBody.transform)) selected = cameraBody;
            // The reason is set even on success, so callers read it only when the result is null.
            reason = "local egg not identified; set EggPath to its exact rigidbody hierarchy path";
            return selected;
        }

        /// <summary>
        /// Cinemachine is found by reflection. A missing type or property, or an inactive brain,
        /// yields null with ambiguous left false.
        /// </summary>
        private static Rigidbody CameraBody(out bool ambiguous)
        {
            ambiguous = false;
            Camera camera = Camera.main;
            Type brainType = Type.GetType("Cinemachine.CinemachineBrain, Cinemachine", false);
            if (camera == null || brainType == null) return null;
            Behaviour brain = camera.GetComponent(brainType) as Behaviour;
            if (brain == null || !brain.isActiveAndEnabled) return null;
            Type contract = brainType.Assembly.GetType("Cinemachine.ICinemachineCamera");
            PropertyInfo active = brainType.GetProperty("ActiveVirtualCamera");
            if (contract == null || active == null) return null;
            object virtualCamera = active.GetValue(brain, null);
            if (virtualCamera == null) return null;
            Rigidbody follow = TrackedBody(contract, virtualCamera, "Follow");
            Rigidbody lookAt = TrackedBody(contract, virtualCamera, "LookAt");
            ambiguous = follow != null && lookAt != null && follow != lookAt;
            return follow != null ? follow : lookAt;
        }

        private static Rigidbody TrackedBody(Type contract, object camera, string property)
        {
            PropertyInfo info = contract.GetProperty(property);
            Transform reference = info == null ? null : info.GetValue(camera, null) as Transform;
            return reference == null ? null : reference.GetComponentInParent<Rigidbody>();
        }

        private static bool HasPlayerName(Transform node)
        {
            while (node != null)
            {
                // The "(Clone)" suffix Unity adds to instantiated objects is stripped before
                // comparing.
                string name = node.name.Replace("(Clone)", "").Trim();
                if (string.Equals(name, "Egg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Player", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PlayerEgg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "EggPlayer", StringComparison.OrdinalIgnoreCase)) return true;
                node = node.parent;
            }
            return false;
        }

        private static string HierarchyPath(Transform node)
        {
            string path = "";
            // Builds "/Root/Child/Leaf" from the leaf upward, the same format EggPath is compared
            // against.
            while (node != null) { path = "/" + node.name + path; node = node.parent; }
            return path;
        }

        /// <summary>
        /// Collects up to five distinct paths of active, non-kinematic bodies whose path contains
        /// "egg" or "player". These are appended to a skip reason to help fill in EggPath.
        /// </summary>
        private static string CandidateHints()
        {
            List<string> hints = new List<string>();
            foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic || !body.detectCollisions) continue;
                string path = HierarchyPath(body.transform);
                if (path.IndexOf("egg", StringComparison.OrdinalIgnoreCase) < 0 &&
                    path.IndexOf("player", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!hints.Contains(path)) hints.Add(path);
                if (hints.Count == 5) break;
            }
            return hints.Count == 0 ? "; no egg/player path hints found" : "; unverified path hints only: " + string.Join(" | ", hints.ToArray());
        }
    }
}
