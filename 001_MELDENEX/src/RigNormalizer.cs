using System;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX {
    /// <summary>
    /// Turns a delivered character prefab (one skinned mesh on an arbitrary
    /// skeleton) into a clean Humanoid template.
    ///
    /// The skeleton is rebuilt as a fresh hierarchy whose bones carry their world
    /// pose, the mesh is baked into world space with bindposes taken from the new
    /// bones, the human bones are mapped by name, the body is straightened into a
    /// T-pose and a Humanoid Avatar is built from that pose. Afterwards the
    /// captured rest pose is restored on the template.
    ///
    /// The source model is not modified: the work is done on a temporary instance.
    /// </summary>
    public static class RigNormalizer {
        /// <summary>
        /// Mecanim human bone name, and the source bone names that may carry it,
        /// in order of preference. Names are compared case-insensitively and
        /// without any "prefix:" namespace.
        /// </summary>
        static readonly (string Human, string[] Candidates)[] BoneTable = {
            ("Hips",           new[]{"Hips","Pelvis"}),
            ("Spine",          new[]{"Spine"}), // provisional: the spine is re-derived from the Hips..Neck chain below
            ("Chest",          new[]{"Spine01","Spine1","Chest"}),
            ("UpperChest",     new[]{"Spine02","Spine2","UpperChest"}),
            ("Neck",           new[]{"Neck"}),
            ("Head",           new[]{"Head"}),

            ("LeftShoulder",   new[]{"LeftShoulder","L_Shoulder","Shoulder_L","LeftClavicle"}),
            ("LeftUpperArm",   new[]{"LeftArm","LeftUpperArm","L_UpperArm","UpperArm_L"}),
            ("LeftLowerArm",   new[]{"LeftForeArm","LeftLowerArm","L_LowerArm","LowerArm_L"}),
            ("LeftHand",       new[]{"LeftHand","L_Hand","Hand_L"}),

            ("RightShoulder",  new[]{"RightShoulder","R_Shoulder","Shoulder_R","RightClavicle"}),
            ("RightUpperArm",  new[]{"RightArm","RightUpperArm","R_UpperArm","UpperArm_R"}),
            ("RightLowerArm",  new[]{"RightForeArm","RightLowerArm","R_LowerArm","LowerArm_R"}),
            ("RightHand",      new[]{"RightHand","R_Hand","Hand_R"}),

            ("LeftUpperLeg",   new[]{"LeftUpLeg","LeftUpperLeg","L_UpperLeg","UpperLeg_L","LeftThigh"}),
            ("LeftLowerLeg",   new[]{"LeftLeg","LeftLowerLeg","L_LowerLeg","LowerLeg_L","LeftShin","LeftCalf"}),
            ("LeftFoot",       new[]{"LeftFoot","L_Foot","Foot_L"}),
            ("LeftToes",       new[]{"LeftToeBase","LeftToes","L_Toes","Toes_L"}),

            ("RightUpperLeg",  new[]{"RightUpLeg","RightUpperLeg","R_UpperLeg","UpperLeg_R","RightThigh"}),
            ("RightLowerLeg",  new[]{"RightLeg","RightLowerLeg","R_LowerLeg","LowerLeg_R","RightShin","RightCalf"}),
            ("RightFoot",      new[]{"RightFoot","R_Foot","Foot_R"}),
            ("RightToes",      new[]{"RightToeBase","RightToes","R_Toes","Toes_R"}),

            ("Left Thumb Proximal",      new[]{"LeftHandThumb1"}),
            ("Left Thumb Intermediate",  new[]{"LeftHandThumb2"}),
            ("Left Thumb Distal",        new[]{"LeftHandThumb3"}),
            ("Left Index Proximal",      new[]{"LeftHandIndex1"}),
            ("Left Index Intermediate",  new[]{"LeftHandIndex2"}),
            ("Left Index Distal",        new[]{"LeftHandIndex3"}),
            ("Left Middle Proximal",     new[]{"LeftHandMiddle1"}),
            ("Left Middle Intermediate", new[]{"LeftHandMiddle2"}),
            ("Left Middle Distal",       new[]{"LeftHandMiddle3"}),
            ("Left Ring Proximal",       new[]{"LeftHandRing1"}),
            ("Left Ring Intermediate",   new[]{"LeftHandRing2"}),
            ("Left Ring Distal",         new[]{"LeftHandRing3"}),
            ("Left Little Proximal",     new[]{"LeftHandPinky1"}),
            ("Left Little Intermediate", new[]{"LeftHandPinky2"}),
            ("Left Little Distal",       new[]{"LeftHandPinky3"}),

            ("Right Thumb Proximal",      new[]{"RightHandThumb1"}),
            ("Right Thumb Intermediate",  new[]{"RightHandThumb2"}),
            ("Right Thumb Distal",        new[]{"RightHandThumb3"}),
            ("Right Index Proximal",      new[]{"RightHandIndex1"}),
            ("Right Index Intermediate",  new[]{"RightHandIndex2"}),
            ("Right Index Distal",        new[]{"RightHandIndex3"}),
            ("Right Middle Proximal",     new[]{"RightHandMiddle1"}),
            ("Right Middle Intermediate", new[]{"RightHandMiddle2"}),
            ("Right Middle Distal",       new[]{"RightHandMiddle3"}),
            ("Right Ring Proximal",       new[]{"RightHandRing1"}),
            ("Right Ring Intermediate",   new[]{"RightHandRing2"}),
            ("Right Ring Distal",         new[]{"RightHandRing3"}),
            ("Right Little Proximal",     new[]{"RightHandPinky1"}),
            ("Right Little Intermediate", new[]{"RightHandPinky2"}),
            ("Right Little Distal",       new[]{"RightHandPinky3"}),
        };

        // Five fingers of three joints each (Mecanim names are "<Side> <Digit> <Segment>").
        public const int FingerBonesPerHand = 15;

        /// <summary>
        /// Fingers straightened along the arm direction for the T-pose. The thumb
        /// is left as authored.
        /// </summary>
        static readonly string[] StraightFingers = { "Index", "Middle", "Ring", "Little" };

        /// <summary>
        /// The human bones a Humanoid avatar cannot be built without.
        /// </summary>
        static readonly string[] RequiredHuman = {
            "Hips","Spine","Head",
            "LeftUpperArm","LeftLowerArm","LeftHand",
            "RightUpperArm","RightLowerArm","RightHand",
            "LeftUpperLeg","LeftLowerLeg","LeftFoot",
            "RightUpperLeg","RightLowerLeg","RightFoot",
        };

        /// <summary>
        /// All fields are filled only on success. Every failure throws before a Result is created.
        /// </summary>
        public class Result {
            public GameObject Template;     // inactive, parented under the hidden holder
            public Mesh Mesh;               // baked copy with fresh bindposes and bounds
            public Avatar Avatar;           // Humanoid
            public int BoneCount;
            public int MappedHumanBones;
            public float Height;            // highest vertex
        }

        // One hidden holder for all normalised templates.
        static GameObject _holder;
        static GameObject Holder() {
            if (_holder == null) {
                // HideAndDontSave keeps the holder out of the hierarchy and out of saved scenes.
                // Being inactive keeps every template under it from running or rendering.
                _holder = new GameObject("CharacterTemplates"){ hideFlags = HideFlags.HideAndDontSave };
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }

        /// <summary>Builds a normalised, rest-pose-correct Humanoid template for one character body.</summary>
        public static Result Normalize(CharacterBody body) {
            var src = UnityEngine.Object.Instantiate(body.Prefab);
            src.name = body.Model + "_src";
            // The instance is placed at the origin with unit scale, so the world matrices read
            // below are relative to the model itself and not to wherever the prefab was authored.
            src.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            src.transform.localScale = Vector3.one;
            try {
                return NormalizeInstance(src, body);
            } finally {
                // The temporary instance is destroyed even when normalising throws. Nothing built
                // afterwards refers to it, because the result uses only the rebuilt copies.
                UnityEngine.Object.Destroy(src);
            }
        }

        static string Canon(string boneName) {
            // LastIndexOf strips every nested "a:b:" namespace, leaving only the final name.
            var colon = boneName.LastIndexOf(':');
            if (colon >= 0) boneName = boneName.Substring(colon + 1);
            return boneName.ToLowerInvariant();
        }

        static Result NormalizeInstance(GameObject src, CharacterBody body) {
            // Only the first skinned renderer is used, including an inactive one. Any other
            // skinned mesh on the prefab is ignored.
            var smr = src.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smr == null)
                throw new InvalidOperationException($"[RigNormalizer] {body.Model}: no SkinnedMeshRenderer");

            var mesh = smr.sharedMesh;
            if (!mesh.isReadable)
                throw new InvalidOperationException($"[RigNormalizer] {body.Model}: mesh not readable (ArtImportRules sets isReadable)");

            var bones = smr.bones;
            // Bindpose i belongs to bone i. The rebuild below depends on this one-to-one pairing.
            if (bones.Length != mesh.bindposes.Length)
                throw new InvalidOperationException($"[RigNormalizer] {body.Model}: bones {bones.Length} != bindposes {mesh.bindposes.Length}");

            // ---- 1. Where every bone sits, and where the mesh's own node sits, in
            //         the instance's WORLD space.
            var world = smr.transform.localToWorldMatrix;
            // Skinned bones take their world matrix from this dictionary. Transforms that are not
            // bones are read directly during the rebuild.
            var boneWorld = new Dictionary<Transform, Matrix4x4>();
            for (int i = 0; i < bones.Length; i++)
                boneWorld[bones[i]] = bones[i].localToWorldMatrix;

            // ---- 2. Rebuild the transform hierarchy under the holder. Every node
            //         takes its world position and rotation, with unit scale.
            var template = new GameObject(src.name.Replace("_src", ""));
            template.transform.SetParent(Holder().transform, false);

            var map = new Dictionary<Transform, Transform> { [src.transform] = template.transform };
            var stack = new Stack<Transform>();
            // Children are pushed in reverse so they pop in their authored order, which keeps
            // sibling order in the copy.
            for (int i = src.transform.childCount - 1; i >= 0; i--) stack.Push(src.transform.GetChild(i));
            while (stack.Count > 0) {
                var s = stack.Pop();
                var d = new GameObject(s.name).transform;
                // A parent is always popped and mapped before its children are pushed, so
                // map[s.parent] is always present here.
                d.SetParent(map[s.parent], false);
                var m = boneWorld.TryGetValue(s, out var bw) ? bw : s.localToWorldMatrix;
                d.SetPositionAndRotation(m.GetPosition(), m.rotation);
                // Scale is dropped from every node. Any scale that affected the mesh is carried by
                // the vertices baked below instead.
                d.localScale = Vector3.one;
                map[s] = d;
                for (int i = s.childCount - 1; i >= 0; i--) stack.Push(s.GetChild(i));
            }

            var cleanBones = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++) cleanBones[i] = map[bones[i]];

            // ---- 3. Geometry baked into world space through the renderer's own
            //         transform, and bindposes replaced with the inverse of the
            //         rebuilt bones' world matrices.
            var clean = UnityEngine.Object.Instantiate(mesh);
            clean.name = body.Model + "_rig";

            var verts = clean.vertices;
            var normals = clean.normals;
            var tangents = clean.tangents;
            float top = float.MinValue, bottom = float.MaxValue;
            for (int i = 0; i < verts.Length; i++) {
                // MultiplyPoint3x4 applies the renderer's full world transform, scale included.
                // Top and bottom are therefore world heights in metres.
                verts[i] = world.MultiplyPoint3x4(verts[i]);
                top = Mathf.Max(top, verts[i].y);
                bottom = Mathf.Min(bottom, verts[i].y);
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = world.MultiplyVector(normals[i]).normalized;
            for (int i = 0; i < tangents.Length; i++) {
                // The w component, the bitangent sign, is kept as authored. Only the direction is
                // transformed.
                var t = world.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
                tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
            }
            clean.vertices = verts;
            clean.normals = normals;
            clean.tangents = tangents;

            var bind = new Matrix4x4[cleanBones.Length];
            // The bindposes are taken after the rebuilt bones are placed. Each one is the inverse
            // of its bone's world matrix, so at rest every bone's skinning matrix is identity and
            // the baked vertices draw exactly where they are.
            for (int i = 0; i < cleanBones.Length; i++) bind[i] = cleanBones[i].worldToLocalMatrix;
            clean.bindposes = bind;
            // Bounds must be recalculated after the vertices are moved into world space, or
            // culling uses the old local box.
            clean.RecalculateBounds();
            // Passing false keeps the CPU copy, so the mesh stays readable for later work.
            clean.UploadMeshData(false);

            // ---- 4. One renderer on the rebuilt skeleton.
            var meshHost = new GameObject("Mesh");
            meshHost.transform.SetParent(template.transform, false);
            var newSmr = meshHost.AddComponent<SkinnedMeshRenderer>();
            newSmr.sharedMesh = clean;
            newSmr.bones = cleanBones;
            // The root bone is the template root, which sits at identity under the holder,
            // matching the space the mesh was baked into.
            newSmr.rootBone = template.transform;
            newSmr.quality = SkinQuality.Bone4;

            // ---- 5. Humanoid map by name.
            var byName = new Dictionary<string, Transform>();
            foreach (var kv in map) {
                if (kv.Key == src.transform) continue;
                // The source root is skipped so the model's own name cannot be matched as a bone.
                // When two nodes share a canonical name, the one visited later wins.
                byName[Canon(kv.Value.name)] = kv.Value;
            }

            var humanToBone = new Dictionary<string, Transform>();
            foreach (var row in BoneTable) {
                // FIRST candidate that exists, not any.
                foreach (var c in row.Candidates) {
                    // Candidates are only lowercased, not namespace-stripped, so a table entry
                    // must be written without a "prefix:".
                    if (byName.TryGetValue(c.ToLowerInvariant(), out var t)) {
                        humanToBone[row.Human] = t;
                        break;
                    }
                }
            }

            // The spine comes from the actual chain between Hips and Neck (or Head):
            // first link is Spine, second Chest, last UpperChest, and with more than
            // three links Chest moves up to the one below UpperChest.
            if (humanToBone.TryGetValue("Hips", out var hips)) {
                Transform upper = humanToBone.TryGetValue("Neck", out var neck) ? neck
                                : humanToBone.TryGetValue("Head", out var head) ? head : null;
                if (upper != null) {
                    var chain = new List<Transform>();
                    // This walks up from the bone above Neck (or Head), stopping at Hips or at the
                    // root. The chain holds the bones strictly between the two, listed from the
                    // Hips end after the Reverse below.
                    for (var p = upper.parent; p != null && p != hips; p = p.parent) chain.Add(p);
                    chain.Reverse();
                    // Any name-based spine matches are discarded first, so only the chain decides
                    // these three bones.
                    humanToBone.Remove("Spine");
                    humanToBone.Remove("Chest");
                    humanToBone.Remove("UpperChest");
                    if (chain.Count >= 1) humanToBone["Spine"] = chain[0];
                    if (chain.Count >= 2) humanToBone["Chest"] = chain[1];
                    if (chain.Count >= 3) humanToBone["UpperChest"] = chain[chain.Count - 1];
                    // For example, with four links [a, b, c, d] the result is Spine = a, Chest =
                    // c, UpperChest = d, and b is left unmapped.
                    if (chain.Count > 3) humanToBone["Chest"] = chain[chain.Count - 2];
                }
            }

            var missing = new List<string>();
            foreach (var n in RequiredHuman)
                if (!humanToBone.ContainsKey(n)) missing.Add(n);
            // Every missing bone is reported in one message, so a single run shows everything
            // BoneTable lacks.
            if (missing.Count > 0)
            {
                // The rebuilt copy is dropped, so a failed run leaves nothing under the holder.
                UnityEngine.Object.Destroy(template);
                UnityEngine.Object.Destroy(clean);
                throw new InvalidOperationException($"[RigNormalizer] {body.Model}: human bones unmapped: {string.Join(",", missing)} (extend RigNormalizer.BoneTable)");
            }

            // ---- 6. Capture the authored rest pose BEFORE anything touches it.
            var restPose = new Dictionary<Transform, (Vector3, Quaternion)>();
            // Only the rebuilt nodes are recorded. The "Mesh" host is not in the map and is never
            // posed.
            foreach (var kv in map)
                if (kv.Key != src.transform)
                    restPose[kv.Value] = (kv.Value.localPosition, kv.Value.localRotation);

            // ---- 7. Straighten into a T-pose for the avatar build.
            EnforceTPose(humanToBone);

            // ---- 8. Build the Humanoid Avatar from the T-posed skeleton.
            var skeleton = new List<SkeletonBone>();
            // The skeleton list is taken from the T-posed hierarchy, and AvatarBuilder reads the
            // rest pose from it. It must therefore be collected after EnforceTPose and before the
            // pose is restored.
            CollectSkeleton(template.transform, skeleton);

            var human = new List<HumanBone>();
            foreach (var pair in humanToBone) {
                // Bones are matched by transform name, so a name shared by two nodes can resolve
                // to the wrong one.
                var hb = new HumanBone { humanName = pair.Key, boneName = pair.Value.name };
                hb.limit.useDefaultValues = true;
                human.Add(hb);
            }
            var desc = new HumanDescription {
                human = human.ToArray(),
                skeleton = skeleton.ToArray(),
                armStretch = 0.05f, legStretch = 0.05f,
                upperArmTwist = 0.5f, lowerArmTwist = 0.5f, upperLegTwist = 0.5f, lowerLegTwist = 0.5f,
                feetSpacing = 0, hasTranslationDoF = false,
            };
            var avatar = AvatarBuilder.BuildHumanAvatar(template, desc);
            avatar.name = body.Model + "_rigAvatar";
            // An invalid or non-human avatar is only logged, not thrown. The template is still
            // returned.
            if (!avatar.isValid || !avatar.isHuman)
                Debug.LogWarning($"[RigNormalizer] {body.Model}: built avatar valid={avatar.isValid} human={avatar.isHuman}");

            // ---- 9. Restore the authored rest pose; the T-pose lives only in the avatar.
            foreach (var kv in restPose) {
                kv.Key.localPosition = kv.Value.Item1;
                kv.Key.localRotation = kv.Value.Item2;
            }

            // The template is already inactive through its holder. It is also deactivated itself
            // so that it stays inactive if it is later moved out from under the holder.
            template.SetActive(false);

            Debug.Log($"[RigNormalizer] {body.Model}: {cleanBones.Length} bones, {humanToBone.Count} human bones mapped, " +
                      $"{clean.vertexCount:n0} verts, " +
                      $"crown {top:0.00} m (sole {bottom:0.00}), hips {humanToBone["Hips"].position.y:0.00} m, " +
                      $"avatar valid={avatar.isValid} human={avatar.isHuman}");

            return new Result {
                Template = template,
                Mesh = clean,
                Avatar = avatar,
                BoneCount = cleanBones.Length,
                MappedHumanBones = humanToBone.Count,
                Height = top,
            };
        }

        // ---------------------------------------------------------------- T-pose

        /// <summary>
        /// Straightens the spine upward, the arms and straight fingers sideways and
        /// the legs downward, each joint aimed at the next. Aiming a bone only
        /// ROTATES it, so rest lengths are untouched. The feet keep their own
        /// rotation.
        /// </summary>
        static void EnforceTPose(Dictionary<string, Transform> h) {
            var pelvis = h["Hips"];
            // Side on which the left arm actually lies, so a model authored facing
            // the other way is not mirrored.
            float s = Mathf.Sign(h["LeftUpperArm"].position.x - pelvis.position.x);
            // If the left upper arm lies exactly above the hips in x, the left side is taken as
            // -x.
            if (s == 0f) s = -1f;
            var L = new Vector3(s, 0f, 0f);       // T-pose arm directions
            var R = -L;
            Vector3 Up = Vector3.up, Down = Vector3.down;

            // Spine, neck and head as one straight upright chain.
            AlignChain(h, new[] { "Spine", "Chest", "UpperChest", "Neck", "Head" }, Up);

            // The shoulder is aimed as well, so a clavicle that slopes down is levelled out to the
            // side.
            AlignChain(h, new[] { "LeftShoulder", "LeftUpperArm", "LeftLowerArm", "LeftHand" }, L);
            AlignChain(h, new[] { "RightShoulder", "RightUpperArm", "RightLowerArm", "RightHand" }, R);

            AlignFingers(h, "Left", L);
            AlignFingers(h, "Right", R);

            // Capture the feet BEFORE the legs move them.
            var ankles = new Dictionary<Transform, Quaternion>();
            // Foot rotations are captured before the leg chains run, because aiming the upper and
            // lower leg swings the feet in world space.
            foreach (var n in new[] { "LeftFoot", "RightFoot" })
                if (h.TryGetValue(n, out var ft)) ankles[ft] = ft.rotation;

            AlignChain(h, new[] { "LeftUpperLeg", "LeftLowerLeg", "LeftFoot" }, Down);
            AlignChain(h, new[] { "RightUpperLeg", "RightLowerLeg", "RightFoot" }, Down);

            // Restore the feet's world rotation so the soles stay as authored.
            foreach (var kv in ankles) kv.Key.rotation = kv.Value;
        }

        static void AlignFingers(Dictionary<string, Transform> h, string side, Vector3 dir) {
            foreach (var part in StraightFingers) {
                Transform last = null;
                foreach (var segment in new[] { "Proximal", "Intermediate", "Distal" }) {
                    if (!h.TryGetValue($"{side} {part} {segment}", out var t)) continue;
                    // Each joint is aimed at the next mapped joint. An unmapped middle segment is
                    // skipped, so the proximal joint aims straight at the distal one.
                    if (last != null) Align(last, t, dir);
                    last = t;
                }
                // The last mapped joint has no mapped successor: aim it at its tip child if any.
                if (last != null && last.childCount > 0) Align(last, last.GetChild(0), dir);
            }
        }

        static void AlignChain(Dictionary<string, Transform> h, string[] names, Vector3 dir) {
            Transform b = null;
            foreach (var n in names) {
                if (!h.TryGetValue(n, out var t)) continue;
                // Bones are processed from parent to child. Each rotation carries every bone below
                // it along, so a later joint is aimed from its new position.
                if (b != null) Align(b, t, dir);
                b = t;
            }
        }

        // Rotation about the bone position only: rest length is untouched.
        static void Align(Transform bone, Transform child, Vector3 dir) {
            var v = child.position - bone.position;
            // A child on top of its bone gives no direction, so the bone is left unrotated.
            if (v.sqrMagnitude < 1e-8f) return;                 // degenerate: leave as is
            var world = Quaternion.FromToRotation(v.normalized, dir);
            // The rotation is applied on the left, in world space, so it turns the bone about its
            // own position without changing its local offsets.
            bone.rotation = world * bone.rotation;
        }

        // ---------------------------------------------------------------- avatar

        static void CollectSkeleton(Transform t, List<SkeletonBone> into) {
            into.Add(new SkeletonBone {
                name = t.name, position = t.localPosition,
                rotation = t.localRotation, scale = t.localScale,
            });
            // Every node is listed parent first, including the "Mesh" host. Children follow in
            // sibling order.
            for (int i = 0; i < t.childCount; i++) CollectSkeleton(t.GetChild(i), into);
        }
    }
}
