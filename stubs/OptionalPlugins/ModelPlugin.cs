/*
 * Stand-in for the soft-dependency plug-in whose GUID is Plugin.UmaId: it gives the local avatar
 * its ModdedModelPlayerAvatar component and, in place of the semibot, a humanoid model: an armature
 * from the hips to the head with both eyes, a left hand with fingers and both feet, an animator
 * whose human avatar maps them, a skinned body mesh over the whole armature, and an inactive
 * "Smol" child for the small variant.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace UmamusumeSemiBots
{
    [BepInPlugin("UmamusumeSemiBots", "Model plug-in stand-in", "1.0.0")]
    public sealed class ModelPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar && !avatar.GetComponent<ModdedModelPlayerAvatar>())
            {
                avatar.gameObject.AddComponent<ModdedModelPlayerAvatar>().Build(avatar.playerAvatarVisuals);
            }
        }
    }

    public sealed class ModdedModelPlayerAvatar : MonoBehaviour
    {
        /// <summary>Each bone with its parent and its position in the parent, in metres.</summary>
        private static readonly (string Bone, string Parent, float X, float Y, float Z)[] Armature =
        {
            ("Armature", null, 0f, 0f, 0f), ("Hips", "Armature", 0f, 0.75f, 0f),
            ("Spine", "Hips", 0f, 0.1f, 0f), ("Chest", "Spine", 0f, 0.15f, 0f),
            ("Neck", "Chest", 0f, 0.2f, 0f), ("Head", "Neck", 0f, 0.1f, 0f),
            ("Eye_L", "Head", -0.03f, 0.06f, 0.08f), ("Eye_R", "Head", 0.03f, 0.06f, 0.08f),
            ("Hair", "Head", 0f, 0.12f, -0.02f),
            ("UpperArm_L", "Chest", -0.15f, 0.15f, 0f), ("LowerArm_L", "UpperArm_L", -0.05f, -0.25f, 0.05f),
            ("Hand_L", "LowerArm_L", 0f, -0.22f, 0.1f), ("Index_L", "Hand_L", -0.02f, -0.02f, 0.08f),
            ("Middle_L", "Hand_L", 0f, -0.02f, 0.09f), ("Middle2_L", "Middle_L", 0f, -0.02f, 0.03f),
            ("Little_L", "Hand_L", 0.02f, -0.02f, 0.07f),
            ("UpperLeg_L", "Hips", -0.1f, -0.05f, 0f), ("LowerLeg_L", "UpperLeg_L", 0f, -0.35f, 0f),
            ("Foot_L", "LowerLeg_L", 0f, -0.33f, 0f),
            ("UpperLeg_R", "Hips", 0.1f, -0.05f, 0f), ("LowerLeg_R", "UpperLeg_R", 0f, -0.35f, 0f),
            ("Foot_R", "LowerLeg_R", 0f, -0.33f, 0f)
        };

        public GameObject currentModelInstance;

        internal void Build(PlayerAvatarVisuals visuals)
        {
            visuals.animBotRoot.SetActive(false);
            currentModelInstance = new GameObject("Model");
            Transform model = currentModelInstance.transform;
            model.SetParent(visuals.transform, false);
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach ((string bone, string parent, float x, float y, float z) in Armature)
            {
                Transform transform = new GameObject(bone).transform;
                transform.SetParent(parent == null ? model : bones[parent], false);
                transform.localPosition = new Vector3(x, y, z);
                bones[bone] = transform;
            }
            SkinnedMeshRenderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(model, false);
            body.sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.85f, 0f), new Vector3(0.6f, 1.7f, 0.3f)) };
            body.localBounds = body.sharedMesh.bounds;
            body.rootBone = bones["Hips"];
            body.bones = bones.Values.ToArray();
            Animator animator = currentModelInstance.AddComponent<Animator>();
            animator.avatar = new Avatar(new Dictionary<HumanBodyBones, string>
            {
                [HumanBodyBones.Hips] = "Hips", [HumanBodyBones.Head] = "Head",
                [HumanBodyBones.LeftLowerArm] = "LowerArm_L", [HumanBodyBones.LeftHand] = "Hand_L",
                [HumanBodyBones.LeftIndexProximal] = "Index_L", [HumanBodyBones.LeftMiddleProximal] = "Middle_L",
                [HumanBodyBones.LeftMiddleIntermediate] = "Middle2_L", [HumanBodyBones.LeftLittleProximal] = "Little_L",
                [HumanBodyBones.LeftFoot] = "Foot_L", [HumanBodyBones.RightFoot] = "Foot_R"
            });
            GameObject small = new GameObject("Smol");
            small.transform.SetParent(model, false);
            small.SetActive(false);
        }
    }
}
