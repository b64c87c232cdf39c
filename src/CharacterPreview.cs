/*
 * Builds and drives a live preview copy of the local player for the wardrobe.
 * CharacterPuppet.Build copies the player's bone chains under a new root, parents before children,
 * and binds a new SkinnedMeshRenderer to those copies using the player's own mesh and materials.
 * Sync copies local transforms from each original node to its copy and re-poses the hat whenever
 * HatManager.HeadVersion moves. CharacterStudio hangs the puppet under a swinging pivot on a
 * PreviewStage and centres the head-and-hat bounds on that pivot. Tick eases the camera toward a
 * distance that fits those bounds. Capture must succeed before SetHat or Tick do anything.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace HatHunt
{
    // A contained little person that wears the local player exactly: the preview is a SkinnedMeshRenderer that
    // shares the player's own mesh and material array with its rootBone remapped onto a bone copy that Sync
    // follows every frame.
    public class CharacterPuppet
    {
        public Transform Root;                    // single shown object: wrap in any rotator

        PlayerControllerB player;
        GameObject hatObj;
        /// <summary>
        /// Parallel lists: dst[i] is the copy of src[i], so Sync can walk both by index without
        /// dictionary lookups.
        /// </summary>
        readonly List<Transform> src = new List<Transform>();
        readonly List<Transform> dst = new List<Transform>();
        /// <summary>
        /// Original node to copy, used while building to find a node's parent copy and by Pose to
        /// find the hat anchor's mirror.
        /// </summary>
        readonly Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
        Hat hatShown;
        /// <summary>
        /// HeadVersion recorded at the last hat pose; Sync re-poses when HatManager's value
        /// differs.
        /// </summary>
        int hatVersion = -1;

        // Point the camera should look at: the in-game camera spot re-expressed as a puppet-root offset.
        public Vector3 HeadPoint
        {
            get
            {
                // Falls back to a point 2 units above the player when there is no gameplay camera.
                Vector3 camPos = player != null && player.gameplayCamera != null
                    ? player.gameplayCamera.transform.position
                    : player != null ? player.transform.position + Vector3.up * 2f : Vector3.zero;
                // The result is in the player's local space, which is also the puppet root's space
                // because the copies take the originals' player-relative local values.
                return player != null ? player.transform.InverseTransformPoint(camPos) : Vector3.up * 2f;
            }
        }

        public GameObject Hat => hatObj;

        public static CharacterPuppet Build(PlayerControllerB p, Transform parent)
        {
            SkinnedMeshRenderer src = p.thisPlayerModel;
            // A null result tells Capture the player model is not ready yet.
            if (src == null || src.sharedMesh == null || src.bones == null || src.bones.Length == 0) return null;

            CharacterPuppet c = new CharacterPuppet { player = p };
            c.Root = new GameObject("puppet").transform;
            c.Root.SetParent(parent, false);
            // Copies use player-relative local values, so giving the root the player's world scale
            // makes the puppet match the player's size.
            c.Root.localScale = p.transform.lossyScale;     // the player's capsule scale and everything under it

            // Every bone, the head anchors and the body renderer, each with its ancestors up to the player root.
            HashSet<Transform> need = new HashSet<Transform>();
            System.Action<Transform> add = t =>
            {
                // The walk stops at the player root, which is never added, or at an ancestor
                // already in the set, whose chain above is already covered. A node outside the
                // player climbs to the scene root and is dropped later by the IsChildOf check.
                while (t != null && t != p.transform) { if (!need.Add(t)) break; t = t.parent; }
            };
            foreach (Transform t in src.bones) add(t);
            add(src.rootBone);
            add(p.headCostumeContainer);
            add(p.playerGlobalHead);
            add(src.transform);                             // the body renderer's own node
            var list = new List<Transform>(need);
            // Sorting by depth below the player means every parent is copied before its children:
            // a depth-1 child of the player is created before its depth-2 child, so the map lookup
            // below finds the parent copy.
            list.Sort((a, b) => Depth(a, p.transform).CompareTo(Depth(b, p.transform)));

            foreach (Transform t in list)
            {
                if (!t.IsChildOf(p.transform)) continue;    // nodes outside the player are skipped
                GameObject go = new GameObject(t.name);
                Transform parentCopy;
                // Direct children of the player, and nodes whose parent was not copied, hang
                // straight off Root.
                go.transform.SetParent(t.parent == p.transform || !c.map.TryGetValue(t.parent, out parentCopy) ? c.Root : parentCopy, false);
                go.transform.localPosition = t.localPosition;
                go.transform.localRotation = t.localRotation;
                go.transform.localScale = t.localScale;
                c.map[t] = go.transform;
                c.src.Add(t); c.dst.Add(go.transform);
            }

            Transform bodyParent;
            if (!c.map.TryGetValue(src.transform, out bodyParent)) bodyParent = c.Root;
            GameObject bodyGo = new GameObject("body");
            bodyGo.transform.SetParent(bodyParent, false);
            SkinnedMeshRenderer smr = bodyGo.AddComponent<SkinnedMeshRenderer>();
            Transform[] bones = new Transform[src.bones.Length];
            // Bones that have no copy are left null in the new bone array.
            for (int i = 0; i < bones.Length; i++) bones[i] = src.bones[i] != null && c.map.TryGetValue(src.bones[i], out Transform b) ? b : null;
            smr.sharedMesh = src.sharedMesh;
            smr.bones = bones;
            smr.rootBone = src.rootBone != null && c.map.TryGetValue(src.rootBone, out Transform rb) ? rb : null;
            // The same material objects are assigned, so the puppet renders with exactly what the
            // player uses.
            smr.sharedMaterials = src.sharedMaterials;
            smr.localBounds = src.localBounds;
            smr.updateWhenOffscreen = true;
            smr.quality = SkinQuality.Auto;
            smr.shadowCastingMode = ShadowCastingMode.On;
            smr.receiveShadows = true;
            // Blend-shape weights are copied once here and never again by Sync; any failure leaves
            // the defaults.
            try { for (int i = 0; i < src.sharedMesh.blendShapeCount; i++) smr.SetBlendShapeWeight(i, src.GetBlendShapeWeight(i)); }
            catch { }

            if (bodyParent != c.Root) { bodyGo.transform.localPosition = Vector3.zero; bodyGo.transform.localRotation = Quaternion.identity; bodyGo.transform.localScale = Vector3.one; }
            return c;
        }

        /// <summary>
        /// Counts parent steps until stop; for a node outside stop's hierarchy it counts up to the
        /// scene root.
        /// </summary>
        static int Depth(Transform t, Transform stop) { int d = 0; while (t != null && t != stop) { d++; t = t.parent; } return d; }

        public void Sync()
        {
            for (int i = 0; i < src.Count; i++)
            {
                Transform o = src[i];
                // Unity's null check is also true for destroyed objects, which is what lets a
                // removed original be skipped.
                if (o == null) continue;        // a vanished node freezes its mirror instead of erroring every frame
                Transform c = dst[i];
                c.localPosition = o.localPosition; c.localRotation = o.localRotation; c.localScale = o.localScale;
            }
            // Only re-poses while a hat is shown; head changes with no hat do nothing here.
            if (hatShown != null && hatVersion != HatManager.HeadVersion) Pose();
        }

        public void SetHat(Hat hat)
        {
            // The old hat object is always discarded first, so passing null simply clears the hat.
            if (hatObj != null) Object.Destroy(hatObj);
            hatObj = null;
            hatShown = hat;
            hatVersion = HatManager.HeadVersion;
            if (hat == null || player == null) return;
            try
            {
                hatObj = HatVisuals.Build(hat);
                // Turns off the hat's lights so they do not light the preview scene.
                foreach (Light le in hatObj.GetComponentsInChildren<Light>(true)) le.enabled = false;
                Pose();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("puppet hat: " + e.Message); }
        }

        /// <summary>
        /// Puts the hat on the puppet where HatManager would put it on the real player. If the
        /// anchor has a copy, the hat is parented to that copy with the same local matrix.
        /// Otherwise the anchor's world matrix is carried into player-local space and the hat is
        /// parented to Root, which stands in for the player transform. The version is stored first,
        /// so an early return still counts as posed.
        /// </summary>
        void Pose()
        {
            hatVersion = HatManager.HeadVersion;
            if (hatObj == null || hatShown == null || player == null) return;
            HatManager.HatLocalPose(player, hatShown, out Transform anchor, out Matrix4x4 local);
            if (map.TryGetValue(anchor, out Transform mirror))
            {
                hatObj.transform.SetParent(mirror, false);
                HatManager.SetLocalMatrix(hatObj.transform, local);
            }
            else
            {
                hatObj.transform.SetParent(Root, false);
                HatManager.SetLocalMatrix(hatObj.transform, player.transform.worldToLocalMatrix * anchor.localToWorldMatrix * local);
            }
        }

        public void Destroy()
        {
            // Every copy, the body and the hat sit under Root, so destroying Root removes them
            // all.
            if (Root != null) Object.Destroy(Root.gameObject);
            Root = null; hatObj = null;
        }
    }

    // The wardrobe's preview stage.  Camera framing is computed from bounds so the wacky hats stay inside.
    public class CharacterStudio
    {
        public PreviewStage Stage;
        public CharacterPuppet Puppet;

        Transform pivot;
        float nextReframe;
        /// <summary>
        /// camDist is the current camera distance and eases toward targetDist, which Reframe sets.
        /// </summary>
        float camDist = 1.4f, targetDist = 1.4f;
        /// <summary>
        /// Peak yaw, in degrees, of the turntable swing in Tick.
        /// </summary>
        public float Swing = 38f;
        int framedVersion = -1;

        public RenderTexture Texture => Stage.Texture;
        public bool Active { set => Stage.Active = value; }

        public static CharacterStudio Create(string name, Vector3 pos, int w, int h)
        {
            CharacterStudio s = new CharacterStudio();
            s.Stage = PreviewStage.Create(name, pos, w, h, false);
            // The puppet root is a child of this pivot, 0.4 up on the turntable, and the camera
            // looks at it.
            s.pivot = HatVisuals.PropPivot(s.Stage.Turntable, "pivot", new Vector3(0f, 0.4f, 0f), Quaternion.identity);
            return s;
        }

        // Rebuild the puppet from the player.  False when the model is not built yet.
        public bool Capture(PlayerControllerB p)
        {
            // The old puppet is destroyed before a rebuild, so only one puppet exists under the
            // pivot.
            if (Puppet != null) Puppet.Destroy();
            Puppet = CharacterPuppet.Build(p, pivot);
            if (Puppet == null) return false;
            Puppet.Sync();
            // Syncing first puts the bones in the current pose before framing, and snap skips the
            // ease so the first frame is already framed.
            Reframe(true);
            return true;
        }

        public void SetHat(Hat hat)
        {
            if (Puppet == null) return;
            Puppet.SetHat(hat);
            Reframe(false);
        }

        void Reframe(bool snap)
        {
            if (Puppet == null) return;
            Vector3 head = Puppet.HeadPoint;
            // Starts from a 0.6 cube centred 5 cm above the head point and grows it to include the
            // hat's bounds in root space.
            Bounds b = new Bounds(head + Vector3.up * 0.05f, new Vector3(0.6f, 0.6f, 0.6f));
            if (Puppet.Hat != null && PreviewStage.LocalBounds(Puppet.Hat.transform, Puppet.Root, out Bounds hb))
            {
                b.Encapsulate(hb.min); b.Encapsulate(hb.max);
            }
            // Shifting the root by minus the centre puts the framed box on the pivot, so the swing
            // turns around the head.
            Puppet.Root.localPosition = -b.center;
            float radius = Mathf.Max(b.size.x, b.size.y, b.size.z) * 0.5f;
            // With only the default box, radius = 0.3, 0.3 / tan 15° is about 1.12, and times 1.25
            // gives about 1.40, the starting distance. The result is then held between 1 and 3.5.
            targetDist = Mathf.Clamp(radius / Mathf.Tan(15f * Mathf.Deg2Rad) * 1.25f, 1f, 3.5f);
            if (snap) camDist = targetDist;
        }

        public void Tick()
        {
            if (Puppet == null) return;
            Puppet.Sync();
            // Reframes at most every 0.25 s of unscaled time, or at once when the head version
            // changes.
            if (Time.unscaledTime > nextReframe || framedVersion != HatManager.HeadVersion)
            {
                nextReframe = Time.unscaledTime + 0.25f;
                framedVersion = HatManager.HeadVersion;
                Reframe(false);
            }
            // Yaw swings ±Swing degrees on a sine with a period of 2π/0.8, about 7.9 s.
            pivot.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.unscaledTime * 0.8f) * Swing, 0f);
            // An exponential approach: at 60 fps the step is about 10% of the remaining gap per
            // frame, and the factor is capped at 1 for long frames.
            camDist = Mathf.Lerp(camDist, targetDist, Mathf.Min(1f, Time.unscaledDeltaTime * 6f));
            Transform cam = Stage.Cam.transform;
            // The camera rises 0.1 per unit of distance, so at 1.4 it sits at height 0.54.
            cam.localPosition = new Vector3(0f, 0.4f + camDist * 0.1f, camDist);
            cam.LookAt(pivot.position);
        }

        public void Clear()
        {
            if (Puppet != null) Puppet.Destroy();
            Puppet = null;
        }
    }
}
