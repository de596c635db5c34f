/*
 * Renders a live, turnable copy of the local player's character into a RawImage on an inventory
 * panel, and swaps in a still image if any step throws. Ensure drives everything: it parks the rig
 * while the panel is inactive, builds the rig on first use, then checks equipment and panel size
 * every PollSeconds and renders at most once per DrawSeconds. The rig is a far-off parent that
 * holds a player clone, a disabled camera and two lights, all on one culling layer that Isolate
 * removes from every other light and camera. Close undoes all of this and restores the saved
 * masks, and Fail snapshots a last frame before closing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    static class ModelPreview
    {
        /// <summary>
        /// One saved culling mask; Isolate sets exactly one of Light or Camera, and RestoreMasks
        /// writes Mask back to whichever still exists.
        /// </summary>
        sealed class SavedMask
        {
            public Light Light;
            public Camera Camera;
            public int    Mask;
        }

        /// <summary>
        /// MakeView adds this to the view, which must stay a raycast target for drag events to
        /// arrive; horizontal pointer movement in pixels turns the clone through AddYaw.
        /// </summary>
        sealed class Drag : MonoBehaviour, IDragHandler
        {
            public void OnDrag(PointerEventData e)
            {
                AddYaw(e.delta.x);
            }
        }

        /// <summary>
        /// Guards Register so the two cleanup callbacks are handed to Core.Ledger only once.
        /// </summary>
        static bool      _registered;
        /// <summary>
        /// Set by the first Fail so later failures do not repeat the warning.
        /// </summary>
        static bool      _warned;
        /// <summary>
        /// Snapshot texture created by Fail; when it and a view both exist, Ensure has nothing left
        /// to do.
        /// </summary>
        static Texture2D _portrait;
        /// <summary>
        /// _rig is the parent of the clone, camera and lights, so destroying it removes all of them
        /// at once.
        /// </summary>
        static GameObject _rig, _clone;
        static VisEquipment _cloneVis;
        static Camera    _cam;
        static Light     _key, _fill;
        static RenderTexture _rt;
        static RawImage  _view;
        /// <summary>
        /// Current and scratch equipment fingerprints in HashNames order; Refresh swaps them
        /// instead of allocating new arrays.
        /// </summary>
        static int[]     _hashes, _nextHashes;
        /// <summary>
        /// Culling mask with only bit 31 set (int.MinValue), which is ModelPreviewRules.Layer, the
        /// layer Dress puts the clone on.
        /// </summary>
        static int       _bit;
        static bool      _shown;
        /// <summary>
        /// _next is the next poll time; _retry blocks Build until it is reached, starting at 0 and
        /// set to positive infinity by Fail.
        /// </summary>
        static float     _yaw, _next, _retry;
        /// <summary>
        /// Time of the last render; negative infinity means nothing has been drawn yet, which makes
        /// DrawDue true.
        /// </summary>
        static float     _drawn = float.NegativeInfinity;
        /// <summary>
        /// Original masks changed by Isolate, kept until RestoreMasks puts them back.
        /// </summary>
        static readonly List<SavedMask> Masks = new List<SavedMask>();

        public static void Register()
        {
            if (_registered)
            {
                return;
            }

            _registered = true;
            Core.Ledger.Add("inventory model preview", Close);
            Core.Ledger.Add("inventory model figure", FigureSprite.Release);
        }

        /// <summary>
        /// Meant to be called repeatedly while the panel exists; each call advances the preview by
        /// at most one poll and one render. A null panel is ignored.
        /// </summary>
        public static void Ensure(RectTransform panel)
        {
            if (panel == null)
            {
                return;
            }

            // An inactive panel parks the rig without destroying it, so showing the panel again
            // skips Build.
            bool shown = panel.gameObject.activeInHierarchy;
            _shown = shown;
            if (!shown)
            {
                Suspend();
                return;
            }

            // A rig or snapshot without its view, e.g. after the view went away with the panel, is
            // torn down so the branches below start over.
            if (ModelPreviewRules.Orphaned(_rig != null, _portrait != null, _view != null))
            {
                Close();
            }

            _shown = shown;
            // Settle skips an animator that is not active and enabled, so it can only run the
            // clone's animator forward after the rig is switched back on.
            if (_rig != null && !_rig.activeSelf)
            {
                _rig.SetActive(true);
                if (_clone != null)
                {
                    Settle(_clone.GetComponentInChildren<Animator>());
                }
            }

            // A Fail snapshot is on screen; nothing more to update.
            if (_portrait != null && _view != null)
            {
                return;
            }

            // Live preview: resize and equipment checks run at most every PollSeconds (0.25 s),
            // Draw has its own throttle, and any exception switches to the Fail fallback.
            if (_rig != null && _view != null)
            {
                try
                {
                    if (Time.unscaledTime >= _next)
                    {
                        _next = Time.unscaledTime + ModelPreviewRules.PollSeconds;
                        ResizeView(panel);
                        Refresh();
                    }

                    Draw();
                }
                catch (Exception e)
                {
                    Fail(panel, e);
                }
                return;
            }

            // No rig yet: Build needs the local player, and _retry stops a failed preview from
            // rebuilding, including the case where only the sprite fallback shows and _portrait is
            // null.
            Player player = Player.m_localPlayer;
            if (player == null || Time.unscaledTime < _retry)
            {
                return;
            }

            try
            {
                Build(panel, player);
            }
            catch (Exception e)
            {
                Fail(panel, e);
            }
        }

        /// <summary>
        /// The camera is left disabled by MakeCamera, so this manual Render is its only output.
        /// DrawDue caps this at about 30 renders per second of unscaled time; e.g. with _drawn at
        /// 1.00, a call at 1.02 returns and one at 1.04 renders. The texture is created again first
        /// if its hardware texture does not currently exist.
        /// </summary>
        static void Draw()
        {
            float now = Time.unscaledTime;
            if (_cam == null || !ModelPreviewRules.DrawDue(now, _drawn))
            {
                return;
            }

            _drawn = now;
            if (_rt != null && !_rt.IsCreated())
            {
                _rt.Create();
            }
            _cam.Render();
        }

        /// <summary>
        /// Hides the rig but keeps everything built; resetting _drawn makes the first Draw after
        /// the panel reappears render at once. The culling masks stay changed while suspended.
        /// </summary>
        public static void Suspend()
        {
            _shown = false;
            _drawn = float.NegativeInfinity;
            if (_rig != null && _rig.activeSelf)
            {
                _rig.SetActive(false);
            }
        }

        /// <summary>
        /// Full teardown; every step checks for null, so it also runs when nothing was built. The
        /// panel is read from the view's parent before the view is destroyed, so the Figure image
        /// can be switched back on at the end.
        /// </summary>
        public static void Close()
        {
            _shown = false;
            RectTransform panel = _view != null ? _view.transform.parent as RectTransform : null;

            // Gives every light and camera that Isolate changed its original mask back, so they
            // include layer 31 again.
            RestoreMasks();

            if (_cam != null)
            {
                _cam.targetTexture = null;
            }

            if (_rt != null)
            {
                // Released before Destroy so the texture's GPU memory is freed at once, since
                // Destroy only takes effect at the end of the frame.
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
            }

            if (_rig != null)
            {
                // This also destroys the clone, camera and lights under the rig; below, their
                // fields are only cleared.
                UnityEngine.Object.Destroy(_rig);
            }

            if (_view != null)
            {
                UnityEngine.Object.Destroy(_view.gameObject);
            }

            if (_portrait != null)
            {
                UnityEngine.Object.Destroy(_portrait);
            }

            _portrait = null;
            _rt = null;
            _rig = null;
            _cam = null;
            _fill = null;
            _key = null;
            _clone = null;
            _drawn = float.NegativeInfinity;
            _cloneVis = null;
            _view = null;
            _hashes = null;
            _nextHashes = null;
            _yaw = ModelPreviewRules.InitialYaw;
            _next = 0f;

            if (panel != null)
            {
                ShowFigure(panel, true);
            }
        }

        /// <summary>
        /// Debug text from ModelPreviewRules.Status: only rig=no without a rig and texture,
        /// otherwise the texture size and every fingerprint slot by name.
        /// </summary>
        public static string Status()
        {
            if (_rig == null || _rt == null)
            {
                return ModelPreviewRules.Status(false, 0, 0, null);
            }

            return ModelPreviewRules.Status(true, _rt.width, _rt.height, _hashes);
        }

        /// <summary>
        /// Turns only the clone, so camera and lights stay fixed; e.g. from the initial 18 degrees
        /// a 50 pixel drag to the right gives 18 - 50 * 0.4 = -2 degrees. The angle is not wrapped.
        /// </summary>
        static void AddYaw(float pixels)
        {
            if (_clone == null)
            {
                return;
            }

            _yaw = ModelPreviewRules.Turn(_yaw, pixels);
            _clone.transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        /// <summary>
        /// Order matters: _bit before camera and lights, _rig before anything parented to it, _rt
        /// before MakeCamera assigns it, and camera and lights before Isolate skips them. A throw
        /// here reaches Fail through Ensure, and Fail's Close removes whatever was already created.
        /// </summary>
        static void Build(RectTransform panel, Player player)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();
            Game game = Game.instance;
            GameObject prefab = game != null ? game.m_playerPrefab : null;
            // Both are required; the message names which one is missing.
            if (vis == null || prefab == null)
            {
                throw new InvalidOperationException(vis == null ? "no vis equipment" : "no player prefab");
            }

            Canvas canvas = panel.GetComponentInParent<Canvas>();
            const float supersample = ModelPreviewRules.Supersample;
            // Texture pixels follow the canvas scale. Width is 0.92 of the panel, matching
            // ViewMaxX - ViewMinX, and height is the panel minus the 30 and 14 unit insets; e.g. a
            // 400 by 600 panel at scale 1 gives 368 by 556, and each side is clamped to 64..2048.
            float pixels = (canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f) * supersample;
            ModelPreviewRules.TextureSize(panel.rect.width * 0.92f * pixels, ModelPreviewRules.ViewHeight(panel.rect.height) * pixels, out int w, out int h);

            _bit = int.MinValue;
            _yaw = ModelPreviewRules.InitialYaw;

            _view = MakeView(panel);

            _rig = new GameObject("CyriBex.ModelPreview");
            // The rig sits at (10000, 10000, 10000); camera and lights are placed relative to it.
            _rig.transform.position = new Vector3(10000f, 10000f, 10000f);

            // ZNetView.m_forceDisableInit is raised only around Instantiate and set back in
            // finally even if Instantiate throws; the previous value is restored, not assumed
            // false.
            bool oldForce = ZNetView.m_forceDisableInit;
            Player oldLocal = Player.m_localPlayer;
            ZNetView.m_forceDisableInit = true;
            try
            {
                _clone = UnityEngine.Object.Instantiate(prefab, _rig.transform.position, Quaternion.identity, _rig.transform);
            }
            finally
            {
                ZNetView.m_forceDisableInit = oldForce;
            }

            _clone.name = "CyriBex.ModelClone";
            Player clonePlayer = _clone.GetComponent<Player>();
            // The clone is a full player prefab, so it is removed from the static Player.s_players
            // and Character.s_characters lists, leaving only the real characters registered there.
            if (clonePlayer != null)
            {
                if (Player.s_players != null)
                {
                    Player.s_players.Remove(clonePlayer);
                }
                if (Character.s_characters != null)
                {
                    Character.s_characters.Remove(clonePlayer);
                }
            }
            // If creating the clone replaced Player.m_localPlayer, the real player is put back.
            if (Player.m_localPlayer != oldLocal)
            {
                Player.m_localPlayer = oldLocal;
            }

            // Silence runs before posing and dressing; it leaves VisEquipment and Animator on
            // because the next steps use them.
            Silence(_clone);
            _clone.transform.localPosition = Vector3.zero;
            _clone.transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);

            _cloneVis = _clone.GetComponent<VisEquipment>();
            if (_cloneVis == null)
            {
                throw new InvalidOperationException("clone has no vis equipment");
            }

            // Disabled after Silence left it on; from here the clone's look changes through
            // Apply's calls.
            _cloneVis.enabled = false;
            Apply(vis, _cloneVis);
            Dress(_clone);

            _hashes = new int[ModelPreviewRules.HashCount];
            _nextHashes = new int[ModelPreviewRules.HashCount];
            // The first fingerprint records what was just applied, so Refresh re-applies only
            // after a real change.
            Read(vis, _hashes);

            _rt = CreateTexture(w, h);
            _cam = MakeCamera(w, h);
            _key = MakeLight("Key", new Vector3(28f, 145f, 0f), 1.35f, new Color(1f, 0.95f, 0.88f));
            _fill = MakeLight("Fill", new Vector3(15f, 225f, 0f), 0.65f, new Color(0.82f, 0.89f, 1f));

            // Must follow MakeCamera and MakeLight, since Isolate skips the preview's own camera
            // and lights by identity.
            Isolate();

            _view.texture = _rt;
            _view.gameObject.SetActive(true);
            // Hides the static Figure image while the live view is shown.
            ShowFigure(panel, false);
            _next = Time.unscaledTime + ModelPreviewRules.PollSeconds;
            _drawn = float.NegativeInfinity;
        }

        /// <summary>
        /// Takes a fresh fingerprint of the real player's equipment and, only if it differs from
        /// the last applied one, re-applies it, re-dresses the clone and swaps the arrays so
        /// _hashes always describes the clone. Dress follows Apply so any objects Apply added under
        /// the clone also go to layer 31 and lose their shadows.
        /// </summary>
        static void Refresh()
        {
            Player player = Player.m_localPlayer;
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (!_shown || vis == null || _cloneVis == null)
            {
                return;
            }

            Read(vis, _nextHashes);
            if (ModelPreviewRules.Same(_hashes, _nextHashes))
            {
                return;
            }

            Apply(vis, _cloneVis);
            Dress(_clone);
            int[] swap = _hashes;
            _hashes = _nextHashes;
            _nextHashes = swap;
        }

        /// <summary>
        /// 16-bit depth, no MSAA or mipmaps; Create allocates the texture now rather than on first
        /// use. The caller releases and destroys it.
        /// </summary>
        static RenderTexture CreateTexture(int width, int height)
        {
            RenderTexture texture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                name        = "CyriBex.ModelPreview",
                antiAliasing = 1,
                useMipMap    = false,
                autoGenerateMips = false
            };
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Runs on every poll and does nothing unless the computed size differs from the current
        /// texture. On a change the new texture is assigned to camera and view before the old one
        /// is released, and aspect, distance and far plane are fitted the same way as in
        /// MakeCamera. Resetting _drawn makes the next Draw fill the new texture.
        /// </summary>
        static void ResizeView(RectTransform panel)
        {
            Canvas canvas = _view.canvas;
            float scale = (canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f) * ModelPreviewRules.Supersample;
            ModelPreviewRules.TextureSize(panel.rect.width * 0.92f * scale, ModelPreviewRules.ViewHeight(panel.rect.height) * scale, out int width, out int height);
            if (_rt.width == width && _rt.height == height)
            {
                return;
            }

            RenderTexture old = _rt;
            _rt = CreateTexture(width, height);
            _cam.targetTexture = _rt;
            _view.texture = _rt;
            _drawn = float.NegativeInfinity;

            // Height is at least 64 here, because TextureSize clamps it.
            float aspect = (float)width / height;
            _cam.aspect = aspect;
            float distance = ModelPreviewRules.CameraDistance(ModelPreviewRules.FieldOfView, aspect);
            _cam.transform.localPosition = new Vector3(0f, ModelPreviewRules.LookHeight, distance);
            _cam.transform.LookAt(_rig.transform.position + Vector3.up * ModelPreviewRules.LookHeight);
            _cam.farClipPlane = distance + 4f;
            old.Release();
            UnityEngine.Object.Destroy(old);
        }

        /// <summary>
        /// Copies every appearance and equipment slot from the real player's VisEquipment to the
        /// clone's, with ZNetView initialization disabled throughout and restored in finally. Beard
        /// and hair pass through NormalizeAppearanceHash, which maps one specific hash to 0, and a
        /// null trinket becomes an empty string. UpdateVisuals is called twice in a row.
        /// </summary>
        static void Apply(VisEquipment src, VisEquipment dst)
        {
            bool oldForce = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                dst.SetModel(src.GetModelIndex());
                dst.SetSkinColor(src.m_skinColor);
                dst.SetHairColor(src.m_hairColor);
                dst.SetLeftItem(src.m_leftItem, src.m_leftItemVariant, src.m_leftItemQuality);
                dst.SetRightItem(src.m_rightItem, src.m_rightItemQuality);
                dst.SetLeftBackItem(src.m_leftBackItem, src.m_leftBackItemVariant, src.m_leftBackItemQuality);
                dst.SetRightBackItem(src.m_rightBackItem, src.m_rightBackItemQuality);
                dst.SetChestItem(src.m_chestItem);
                dst.SetLegItem(src.m_legItem);
                dst.SetHelmetItem(src.m_helmetItem);
                dst.SetShoulderItem(src.m_shoulderItem, src.m_shoulderItemVariant, src.m_shoulderItemQuality);
                dst.SetBeardItem(ModelPreviewRules.NormalizeAppearanceHash(src.m_beardItem));
                dst.SetHairItem(ModelPreviewRules.NormalizeAppearanceHash(src.m_hairItem));
                dst.SetUtilityItem(src.m_utilityItem);
                dst.SetTrinketItem(src.m_trinketItem ?? "");
                dst.UpdateVisuals();
                dst.UpdateVisuals();
            }
            finally
            {
                ZNetView.m_forceDisableInit = oldForce;
            }
        }

        /// <summary>
        /// Disables every Behaviour on the clone and its inactive children except VisEquipment and
        /// Animator, so the clone's scripts stop running while it can still be dressed and posed.
        /// </summary>
        static void Silence(GameObject clone)
        {
            foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour is VisEquipment || behaviour is Animator)
                {
                    continue;
                }
                behaviour.enabled = false;
            }

            Animator anim = clone.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                // Normal update mode and AlwaysAnimate keep the animator running even though only
                // a disabled camera ever sees the clone.
                anim.updateMode = AnimatorUpdateMode.Normal;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                Settle(anim);
            }

            Rigidbody rb = clone.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.useGravity = false;
                rb.isKinematic = true;
                rb.detectCollisions = false;
                UnityEngine.Object.Destroy(rb);
            }

            // Colliders are not Behaviours, so the first loop does not reach them.
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
        }

        /// <summary>
        /// With wakeup cleared, steps an active animator 20 times by 0.5 s, ten seconds of
        /// simulated time, so the pose shown has already run through that much animation.
        /// </summary>
        static void Settle(Animator anim)
        {
            if (anim == null || !anim.isActiveAndEnabled)
            {
                return;
            }

            anim.SetBool("wakeup", false);
            for (int i = 0; i < 20; i++)
            {
                anim.Update(0.5f);
            }
        }

        /// <summary>
        /// Moves every object under the clone, inactive ones included, onto layer 31 so only the
        /// preview camera and lights see it, pins each LOD group to its most detailed level and
        /// turns shadows off, matching the shadowless lights.
        /// </summary>
        static void Dress(GameObject clone)
        {
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = ModelPreviewRules.Layer;
            }

            foreach (LODGroup group in clone.GetComponentsInChildren<LODGroup>(true))
            {
                group.ForceLOD(0);
            }

            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Creates the view inactive under the panel, stretched from 4 to 96 percent of the panel
        /// width with 30 units free at the bottom and 14 at the top; Build or Fail activates it
        /// after setting its texture.
        /// </summary>
        static RawImage MakeView(RectTransform panel)
        {
            GameObject node = new GameObject("ModelView", typeof(RectTransform));
            node.SetActive(false);
            node.transform.SetParent(panel, false);

            RawImage image = node.AddComponent<RawImage>();
            image.color = Color.white;
            image.raycastTarget = true;

            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(ModelPreviewRules.ViewMinX, 0f);
            rect.anchorMax = new Vector2(ModelPreviewRules.ViewMaxX, 1f);
            rect.offsetMin = new Vector2(0f, ModelPreviewRules.ViewBottom);
            rect.offsetMax = new Vector2(0f, -ModelPreviewRules.ViewTop);

            node.AddComponent<Drag>();
            return image;
        }

        /// <summary>
        /// Needs _rig, _rt and _bit set. The camera sits on the rig's +z axis at LookHeight and
        /// looks back at the point LookHeight above the rig, at the distance CameraDistance gives
        /// for this field of view and aspect. It sees only layer 31, clears to fully transparent
        /// black so the panel shows around the figure, and stays disabled so that only Draw's
        /// Render uses it.
        /// </summary>
        static Camera MakeCamera(int width, int height)
        {
            GameObject node = new GameObject("Camera");
            node.transform.SetParent(_rig.transform, false);
            // Falls back to an aspect of 1 when height is zero.
            float aspect = height > 0 ? (float)width / height : 1f;
            float distance = ModelPreviewRules.CameraDistance(ModelPreviewRules.FieldOfView, aspect);
            node.transform.localPosition = new Vector3(0f, ModelPreviewRules.LookHeight, distance);
            node.transform.LookAt(_rig.transform.position + Vector3.up * ModelPreviewRules.LookHeight);

            Camera camera = node.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.cullingMask = _bit;
            camera.fieldOfView = ModelPreviewRules.FieldOfView;
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = distance + 4f;
            camera.allowMSAA = false;
            camera.depth = -50f;
            camera.aspect = aspect;
            camera.targetTexture = _rt;
            camera.enabled = false;
            return camera;
        }

        /// <summary>
        /// Directional light under the rig that lights only layer 31 and casts no shadows; Build
        /// makes a warm, brighter key and a cooler, weaker fill from different angles.
        /// </summary>
        static Light MakeLight(string name, Vector3 angles, float intensity, Color color)
        {
            GameObject node = new GameObject(name);
            node.transform.SetParent(_rig.transform, false);
            node.transform.localRotation = Quaternion.Euler(angles);

            Light light = node.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.renderMode = LightRenderMode.ForcePixel;
            light.shadows = LightShadows.None;
            light.cullingMask = _bit;
            return light;
        }

        /// <summary>
        /// Clears layer 31 from every other scene light and camera that includes it, saving each
        /// original mask first, so scene lights do not reach the clone and scene cameras do not
        /// draw it. Lights and cameras without the bit are left alone and not saved.
        /// </summary>
        static void Isolate()
        {
            foreach (Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light == null || light == _key || light == _fill || (light.cullingMask & _bit) == 0)
                {
                    continue;
                }

                Masks.Add(new SavedMask { Light = light, Mask = light.cullingMask });
                light.cullingMask &= ~_bit;
            }

            foreach (Camera camera in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (camera == null || camera == _cam || (camera.cullingMask & _bit) == 0)
                {
                    continue;
                }

                Masks.Add(new SavedMask { Camera = camera, Mask = camera.cullingMask });
                camera.cullingMask &= ~_bit;
            }
        }

        /// <summary>
        /// Writes each saved mask back, skipping entries whose light or camera has since been
        /// destroyed, then empties the list. The whole saved mask is written, not just bit 31.
        /// </summary>
        static void RestoreMasks()
        {
            for (int i = 0; i < Masks.Count; i++)
            {
                SavedMask masked = Masks[i];
                if (masked.Light != null)
                {
                    masked.Light.cullingMask = masked.Mask;
                }
                else if (masked.Camera != null)
                {
                    masked.Camera.cullingMask = masked.Mask;
                }
            }
            Masks.Clear();
        }

        /// <summary>
        /// Fills h with 27 values in HashNames order; h must be HashCount long, and Status labels
        /// slots by position, so the writes here and HashNames must change together. Colors are
        /// quantized to 0..255 per channel, so a skin red of 0.5 stores 128 and float differences
        /// within one step do not count as a change. The trinket slot stores 0 for a null or empty
        /// name, otherwise its GetStableHashCode.
        /// </summary>
        static void Read(VisEquipment vis, int[] h)
        {
            int i = 0;
            h[i++] = vis.GetModelIndex();
            h[i++] = ModelPreviewRules.Channel(vis.m_skinColor.x);
            h[i++] = ModelPreviewRules.Channel(vis.m_skinColor.y);
            h[i++] = ModelPreviewRules.Channel(vis.m_skinColor.z);
            h[i++] = ModelPreviewRules.Channel(vis.m_hairColor.x);
            h[i++] = ModelPreviewRules.Channel(vis.m_hairColor.y);
            h[i++] = ModelPreviewRules.Channel(vis.m_hairColor.z);
            h[i++] = vis.m_leftItem;
            h[i++] = vis.m_leftItemVariant;
            h[i++] = vis.m_leftItemQuality;
            h[i++] = vis.m_rightItem;
            h[i++] = vis.m_rightItemQuality;
            h[i++] = vis.m_chestItem;
            h[i++] = vis.m_legItem;
            h[i++] = vis.m_helmetItem;
            h[i++] = vis.m_shoulderItem;
            h[i++] = vis.m_shoulderItemVariant;
            h[i++] = vis.m_shoulderItemQuality;
            h[i++] = vis.m_beardItem;
            h[i++] = vis.m_hairItem;
            h[i++] = vis.m_utilityItem;
            h[i++] = vis.m_leftBackItem;
            h[i++] = vis.m_leftBackItemVariant;
            h[i++] = vis.m_leftBackItemQuality;
            h[i++] = vis.m_rightBackItem;
            h[i++] = vis.m_rightBackItemQuality;
            h[i] = string.IsNullOrEmpty(vis.m_trinketItem) ? 0 : vis.m_trinketItem.GetStableHashCode();
        }

        /// <summary>
        /// Switches the Image on the panel's direct child named Figure; a missing child or Image is
        /// ignored.
        /// </summary>
        static void ShowFigure(RectTransform panel, bool on)
        {
            Transform figure = panel.Find("Figure");
            if (figure == null)
            {
                return;
            }

            Image portrait = figure.GetComponent<Image>();
            if (portrait != null)
            {
                portrait.enabled = on;
            }
        }

        /// <summary>
        /// Replaces the live preview with a still image. It first tries to render one last frame
        /// and read it back into a Texture2D, using the viking-portrait sprite's texture if that
        /// fails and no texture if the sprite is missing too. RenderTexture.active is restored in
        /// finally, and a readback that throws destroys any partial texture.
        /// </summary>
        static void Fail(RectTransform panel, Exception e)
        {
            // Failure is logged once and the portrait stays.
            Texture2D fallback = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                if (_cam != null && _rt != null && _clone != null)
                {
                    Dress(_clone);
                    _cam.Render();
                    RenderTexture.active = _rt;
                    fallback = new Texture2D(_rt.width, _rt.height, TextureFormat.RGBA32, false);
                    fallback.ReadPixels(new Rect(0f, 0f, _rt.width, _rt.height), 0, 0);
                    fallback.Apply();
                }
            }
            catch
            {
                if (fallback != null)
                {
                    UnityEngine.Object.Destroy(fallback);
                }
                fallback = null;
            }
            finally
            {
                RenderTexture.active = previous;
            }

            // Close clears _portrait and destroys the view, so the snapshot is stored and a new,
            // non-interactive view is made afterwards; Close also shows the Figure image, which is
            // hidden again below.
            Close();
            _portrait = fallback;
            Sprite portrait = fallback == null ? Core.AssetSprites.Get("viking-portrait") : null;
            _view = MakeView(panel);
            _view.texture = fallback != null ? (Texture)fallback : portrait != null ? portrait.texture : null;
            _view.raycastTarget = false;
            _view.gameObject.SetActive(true);
            ShowFigure(panel, false);
            // Positive infinity keeps Ensure from ever calling Build again.
            _retry = float.PositiveInfinity;

            if (_warned)
            {
                return;
            }

            _warned = true;
            Core.MwLog.Warn("inventory model preview failed: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
