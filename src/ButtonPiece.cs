using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WebhookButtonMod
{
    /// <summary>
    /// The piece: a clone of the vanilla 'itemstand' — the hook is hidden and a flat button
    /// cap, a red-tinted copy of the stand's material, sits in front of the plate.
    /// The ItemStand component is removed from the clone so the piece can only be pressed.
    /// </summary>
    internal static class ButtonPiece
    {
        public const string PrefabName = "piece_webhookbutton";
        public const string BasePrefab = "itemstand";
        public const string CapName = "webhookbutton_cap";

        // child names of the item stand hook
        private static readonly string[] HookNames = { "wood_pole (2)", "wood_pole (4)" };

        // The cap is a flat cylinder placed in front of the plate.
        private const float PlateFrontZ = 0.05f;
        private const float CapDiameter = 0.16f;
        private const float CapHeight = 0.05f;
        private static readonly Vector3 CapLocalPosition = new Vector3(0f, 0f, PlateFrontZ + CapHeight / 2f);
        private static readonly Vector3 CapLocalEuler = new Vector3(90f, 0f, 0f);
        private static readonly Vector3 CapLocalScale = new Vector3(CapDiameter, CapHeight / 2f, CapDiameter); // Unity primitive cylinder: height 2
        private static readonly Color CapColor = new Color(0.75f, 0.12f, 0.08f);

        // rotation used when rendering the piece icon
        private static readonly Quaternion IconRotation = Quaternion.Euler(-10f, -30f, 0f);

        public static void Register()
        {
            try
            {
                var pieceConfig = new PieceConfig
                {
                    Name = "$webhookbutton_name",
                    Description = "$webhookbutton_desc",
                    PieceTable = "Hammer",
                    Category = "Misc",
                    CraftingStation = "piece_workbench",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "Copper", Amount = 1, Recover = true }
                    }
                };

                var piece = new CustomPiece(PrefabName, BasePrefab, pieceConfig);
                if (piece.PiecePrefab == null)
                {
                    Plugin.Log.LogError($"Could not clone '{BasePrefab}', the button piece will not be added.");
                    return;
                }

                Setup(piece.PiecePrefab);
                SetIcon(piece);
                PieceManager.Instance.AddPiece(piece);
                Plugin.Log.LogInfo("Registered piece " + PrefabName);
            }
            finally
            {
                // one-shot: register only on the first call
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
            }
        }

        /// <summary>
        /// Renders the prefab to a sprite and uses it as the piece icon; if rendering
        /// fails, the item stand icon is kept.
        /// </summary>
        private static void SetIcon(CustomPiece piece)
        {
            if (GUIManager.IsHeadless()) return;

            try
            {
                var sprite = RenderManager.Instance.Render(piece.PiecePrefab, IconRotation);
                if (sprite != null)
                {
                    piece.Piece.m_icon = sprite;
                }
                else
                {
                    Plugin.Log.LogWarning("Could not render the button icon, keeping the item stand icon.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Error while rendering the button icon (" + e.Message + "), keeping the item stand icon.");
            }
        }

        private static void Setup(GameObject prefab)
        {
            // remove every ItemStand component so nothing can be placed on the button
            foreach (ItemStand stand in prefab.GetComponentsInChildren<ItemStand>(true))
                UnityEngine.Object.DestroyImmediate(stand);

            HideHook(prefab);
            Transform cap = CreateCap(prefab);

            prefab.AddComponent<WebhookButton>().m_cap = cap;
        }

        private static void HideHook(GameObject prefab)
        {
            int hidden = 0;
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (Array.IndexOf(HookNames, t.name) < 0) continue;

                t.gameObject.SetActive(false);
                hidden++;
            }

            if (hidden == 0)
                Plugin.Log.LogWarning($"Item stand hook not found in '{BasePrefab}' (did the prefab change?), the button will keep it.");
        }

        private static Transform CreateCap(GameObject prefab)
        {
            // material: its own red copy of the stand's material
            var body = prefab.GetComponentInChildren<MeshRenderer>(true);

            var cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cap.name = CapName;
            UnityEngine.Object.DestroyImmediate(cap.GetComponent<Collider>());

            cap.transform.SetParent(prefab.transform, false);
            cap.layer = prefab.layer;
            cap.transform.localPosition = CapLocalPosition;
            cap.transform.localEulerAngles = CapLocalEuler;
            cap.transform.localScale = CapLocalScale;

            var renderer = cap.GetComponent<MeshRenderer>();
            if (body != null && body.sharedMaterial != null)
            {
                Material mat = new Material(body.sharedMaterial);
                mat.name = "webhookbutton_cap_mat";
                if (mat.HasProperty("_MainTex")) mat.mainTexture = Texture2D.whiteTexture;
                if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
                if (mat.HasProperty("_Color")) mat.color = CapColor;
                renderer.sharedMaterial = mat;
            }

            return cap.transform;
        }
    }
}
