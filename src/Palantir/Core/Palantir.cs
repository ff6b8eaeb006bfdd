/*
 * Links pairs of Palantir objects through their networked ZDOs, applies a scaling corruption
 * status effect while one is used, fades a full-screen image or video and a red vignette over the
 * view, and patches the game's zone and object search so zones in ZoneLoader.ForcedZones stay
 * loaded. Connection writes each Palantir's camera position onto its own ZDO. ManualPair then
 * copies each partner's position onto the other as a target, so a reader needs only one ZDO to
 * know where to look. Corruption, Media and Overlay each keep a lazily built singleton in static
 * fields that persists across calls. Media's FadeIn builds its canvas and picks media before
 * fading, and FadeOut does nothing until FadeIn has run once. The Harmony patches all read the
 * same ForcedZones set and leave the game's result untouched when the set does not include the
 * zone in question.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.SceneManagement;

namespace Palantir.Core
{
    /// <summary>
    /// Pairing state lives in the game's networked ZDO records: the link uses the Portal connection
    /// slot and each camera position is stored as three float keys, so any peer that has the ZDO
    /// can read them without this class holding state.
    /// </summary>
    public static class Connection
    {
        /// <summary>
        /// Own camera position, written by StoreOwnCameraPosition and read by GetCameraPosition.
        /// </summary>
        private const string ZDO_KEY_CAMERA_X = "Palantir_CameraX";
        private const string ZDO_KEY_CAMERA_Y = "Palantir_CameraY";
        private const string ZDO_KEY_CAMERA_Z = "Palantir_CameraZ";
        /// <summary>
        /// Partner's camera position, copied in by ManualPair so the viewer can reach the target
        /// without loading the partner's ZDO.
        /// </summary>
        private const string ZDO_KEY_TARGET_CAMERA_X = "Palantir_TargetCameraX";
        private const string ZDO_KEY_TARGET_CAMERA_Y = "Palantir_TargetCameraY";
        private const string ZDO_KEY_TARGET_CAMERA_Z = "Palantir_TargetCameraZ";

        /// <summary>
        /// Stores this Palantir's camera base on its own ZDO.
        /// </summary>
        public static void StoreOwnCameraPosition(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // Ownership is claimed before writing so the Set calls below are made by this session
            // as owner.
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            Vector3 cameraPos = CalculateCameraPosition(nview);
            zdo.Set(ZDO_KEY_CAMERA_X, cameraPos.x);
            zdo.Set(ZDO_KEY_CAMERA_Y, cameraPos.y);
            zdo.Set(ZDO_KEY_CAMERA_Z, cameraPos.z);
        }

        /// <summary>
        /// Manually pair two Palantirs.
        /// </summary>
        public static void ManualPair(ZDOID palantir1, ZDOID palantir2)
        {
            // Both ZDOs must exist locally; if either is missing nothing is written and neither
            // side changes.
            ZDO zdo1 = ZDOMan.instance.GetZDO(palantir1);
            ZDO zdo2 = ZDOMan.instance.GetZDO(palantir2);

            if (zdo1 == null || zdo2 == null)
            {
                PalantirPlugin.PalantirLogger.LogWarning($"ManualPair failed - zdo1={zdo1}, zdo2={zdo2}");
                return;
            }

            // Positions are read before any write, so each side receives the other's stored camera
            // base; a Palantir whose position was never stored passes (0,0,0), which
            // GetTargetCameraPosition later reports as unset.
            Vector3 pos1 = GetCameraPosition(palantir1);
            Vector3 pos2 = GetCameraPosition(palantir2);

            if (!zdo1.IsOwner())
            {
                zdo1.SetOwner(ZDOMan.GetSessionID());
            }

            // Link and target are written as a mirrored pair: zdo1 points at palantir2 and caches
            // pos2, and zdo2 does the reverse.
            zdo1.SetConnection(ZDOExtraData.ConnectionType.Portal, palantir2);
            zdo1.Set(ZDO_KEY_TARGET_CAMERA_X, pos2.x);
            zdo1.Set(ZDO_KEY_TARGET_CAMERA_Y, pos2.y);
            zdo1.Set(ZDO_KEY_TARGET_CAMERA_Z, pos2.z);

            if (!zdo2.IsOwner())
            {
                zdo2.SetOwner(ZDOMan.GetSessionID());
            }

            zdo2.SetConnection(ZDOExtraData.ConnectionType.Portal, palantir1);
            zdo2.Set(ZDO_KEY_TARGET_CAMERA_X, pos1.x);
            zdo2.Set(ZDO_KEY_TARGET_CAMERA_Y, pos1.y);
            zdo2.Set(ZDO_KEY_TARGET_CAMERA_Z, pos1.z);
        }

        /// <summary>
        /// Breaks the pair from either end: the partner's link is cleared first, then this one's; a
        /// partner ZDO that is not loaded is skipped without error.
        /// </summary>
        public static void UnregisterPalantir(ZDOID palantirId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(palantirId);
            if (zdo == null)
            {
                return;
            }

            ZDOID pairedId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (pairedId != ZDOID.None)
            {
                ZDO pairedZdo = ZDOMan.instance.GetZDO(pairedId);
                pairedZdo?.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            }

            zdo.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }

        /// <summary>
        /// Returns ZDOID.None both when the ZDO is not loaded and when it has no Portal connection,
        /// so callers cannot tell those cases apart.
        /// </summary>
        public static ZDOID GetPairedPalantir(ZDOID palantirId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(palantirId);
            return zdo == null ? ZDOID.None : zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        }

        public static bool IsPaired(ZDOID palantirId)
        {
            return GetPairedPalantir(palantirId) != ZDOID.None;
        }

        /// <summary>
        /// Rebuilds the stored vector from the three keys; missing keys default to 0.
        /// </summary>
        public static Vector3 GetCameraPosition(ZDOID palantirId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(palantirId);
            if (zdo == null)
            {
                return Vector3.zero;
            }

            float x = zdo.GetFloat(ZDO_KEY_CAMERA_X, 0f);
            float y = zdo.GetFloat(ZDO_KEY_CAMERA_Y, 0f);
            float z = zdo.GetFloat(ZDO_KEY_CAMERA_Z, 0f);

            // An all-zero result counts as unset, so a camera position stored exactly at the world
            // origin reads the same as none.
            if (x == 0f && y == 0f && z == 0f)
            {
                return Vector3.zero;
            }

            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Same rule as GetCameraPosition, but for the partner position cached by ManualPair.
        /// </summary>
        public static Vector3 GetTargetCameraPosition(ZDOID palantirId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(palantirId);
            if (zdo == null)
            {
                return Vector3.zero;
            }

            float x = zdo.GetFloat(ZDO_KEY_TARGET_CAMERA_X, 0f);
            float y = zdo.GetFloat(ZDO_KEY_TARGET_CAMERA_Y, 0f);
            float z = zdo.GetFloat(ZDO_KEY_TARGET_CAMERA_Z, 0f);

            if (x == 0f && y == 0f && z == 0f)
            {
                return Vector3.zero;
            }

            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Places the camera above the object's tallest rendered part rather than above its pivot.
        /// Example: pivot at y 10, highest renderer bound at y 12.3 and CameraHeight 1.5 give y
        /// 13.8 at the pivot's x and z.
        /// </summary>
        private static Vector3 CalculateCameraPosition(ZNetView nview)
        {
            Vector3 basePos = nview.transform.position;

            Renderer[] renderers = nview.gameObject.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                float meshTopY = float.MinValue;
                foreach (Renderer renderer in renderers)
                {
                    meshTopY = Mathf.Max(meshTopY, renderer.bounds.max.y);
                }

                if (meshTopY > float.MinValue)
                {
                    return new Vector3(basePos.x, meshTopY + Registration.Config.CameraHeight.Value, basePos.z);
                }
            }

            // With no renderers, the pivot plus CameraHeight is used instead.
            return basePos + Vector3.up * Registration.Config.CameraHeight.Value;
        }
    }

    /// <summary>
    /// One SE_Stats is built and cached; ApplyTo, Scale and RemoveFrom tune its damage, drain and
    /// lifetime from configuration.
    /// </summary>
    public static class Corruption
    {
        public const string AssetName = "SE_PalantirCorruption";
        public const string DisplayName = "Palantir Corruption";

        /// <summary>
        /// Lookups on the player's status effect manager use this hash, which matches the name
        /// given to the effect in Get.
        /// </summary>
        public static readonly int EffectHash = AssetName.GetStableHashCode();

        private static SE_Stats _instance;

        /// <summary>
        /// Lazily creates the effect once per process; later calls return the same object, so the
        /// icon found on the first call is kept even if ObjectDB loads afterwards.
        /// </summary>
        public static SE_Stats Get()
        {
            if (_instance != null)
            {
                return _instance;
            }

            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = AssetName;
            se.m_name = DisplayName;
            se.m_tooltip = "The Palantir's gaze drains your life";
            se.m_startMessageType = MessageHud.MessageType.Center;
            se.m_startMessage = "The Palantir's power overwhelms you";
            se.m_stopMessage = "";
            se.m_icon = GetCorruptionIcon();

            _instance = se;
            return se;
        }

        /// <summary>
        /// Borrows the icon of the game's Poison status effect; returns null if ObjectDB is not
        /// loaded yet or has no such effect.
        /// </summary>
        private static Sprite GetCorruptionIcon()
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }

            StatusEffect se = ObjectDB.instance.GetStatusEffect("Poison".GetStableHashCode());
            return se?.m_icon;
        }

        public static void ApplyTo(Player player)
        {
            if (player == null)
            {
                return;
            }

            SE_Stats se = Get();
            // Reconfigures the shared instance before each add: m_ttl goes back to 0, clearing any
            // expiry RemoveFrom set, and the tick interval is held at 0.1 seconds or more. Missing
            // config entries fall back to 1 s, 2 damage and 5 stamina per second.
            se.m_ttl = 0f;
            se.m_tickInterval = Mathf.Max(0.1f, Registration.Config.CorruptionTickInterval?.Value ?? 1f);
            // Damage is stored negated because the field is health gained per tick.
            se.m_healthPerTick = -(Registration.Config.CorruptionDamage?.Value ?? 2f);
            se.m_staminaDrainPerSec = Registration.Config.StaminaDrain?.Value ?? 5f;

            player.GetSEMan().AddStatusEffect(se, true);
        }

        public static void RemoveFrom(Player player)
        {
            if (player == null)
            {
                return;
            }

            // With a linger time the effect is not removed but given an expiry linger seconds past
            // its elapsed time, e.g. m_time 12 and linger 5 set m_ttl to 17; with 0 or no config
            // it is removed at once.
            float linger = Registration.Config.CorruptionDuration?.Value ?? 0f;
            if (linger > 0f)
            {
                if (player.GetSEMan().GetStatusEffect(EffectHash) is SE_Stats se)
                {
                    se.m_ttl = se.m_time + linger;
                }
            }
            else
            {
                player.GetSEMan().RemoveStatusEffect(EffectHash, true);
            }
        }

        /// <summary>
        /// Raises damage and drain linearly from the base values at progress 0 to base times
        /// CorruptionMaxMultiplier at progress 1. Example: progress 0.5 and multiplier 4 give mult
        /// 2.5, so 2 damage becomes 5 per tick and 5 stamina drain becomes 12.5 per second.
        /// </summary>
        public static void Scale(Player player, float progress)
        {
            if (player == null)
            {
                return;
            }

            // When scaling is disabled, the values ApplyTo set stay as they are.
            if (!(Registration.Config.CorruptionScalesWithUsage?.Value ?? true))
            {
                return;
            }

            // Only scales an effect the player already has, so ApplyTo must run first.
            if (!(player.GetSEMan().GetStatusEffect(EffectHash) is SE_Stats se))
            {
                return;
            }

            float clamped = Mathf.Clamp01(progress);
            float maxMult = Registration.Config.CorruptionMaxMultiplier?.Value ?? 4f;
            float baseDamage = Registration.Config.CorruptionDamage?.Value ?? 2f;
            float baseDrain = Registration.Config.StaminaDrain?.Value ?? 5f;
            float mult = 1f + (clamped * (maxMult - 1f));

            se.m_healthPerTick = -baseDamage * mult;
            se.m_staminaDrainPerSec = baseDrain * mult;
        }
    }

    /// <summary>
    /// Full-screen transition layer: a black backdrop with a random image or looping video from the
    /// config folders drawn over it, faded by a CanvasGroup. Ensure builds it once, LoadMedia fills
    /// it, and FadeIn, FadeOut and Reset drive its alpha.
    /// </summary>
    public static class Media
    {
        private static readonly string[] ImageFormats = { ".png", ".jpg", ".jpeg" };
        private static readonly string[] VideoFormats = { ".mp4", ".webm", ".mov", ".avi" };

        private static GameObject _root;
        private static CanvasGroup _group;
        private static UnityEngine.UI.RawImage _image;
        private static VideoPlayer _video;
        /// <summary>
        /// Full path of the last file shown, used so the next pick differs when more than one file
        /// is available.
        /// </summary>
        private static string _lastMedia;
        /// <summary>
        /// ImageConversion.LoadImage resolved by reflection and cached after the first successful
        /// lookup.
        /// </summary>
        private static System.Reflection.MethodInfo _loadImageMethod;

        /// <summary>
        /// Resolves to BepInEx's config folder plus WelriDor/Palantir, with Image and Video
        /// subfolders below it.
        /// </summary>
        private static string BaseFolder => Path.Combine(BepInEx.Paths.ConfigPath, "WelriDor", "Palantir");
        private static string ImageFolder => Path.Combine(BaseFolder, "Image");
        private static string VideoFolder => Path.Combine(BaseFolder, "Video");

        /// <summary>
        /// Creates both media folders so users have somewhere to drop files; any IO error is
        /// swallowed.
        /// </summary>
        public static void EnsureFolders()
        {
            try
            {
                if (!Directory.Exists(ImageFolder))
                {
                    Directory.CreateDirectory(ImageFolder);
                }

                if (!Directory.Exists(VideoFolder))
                {
                    Directory.CreateDirectory(VideoFolder);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the layer once and keeps it across scene loads; sort order 32000 draws it above
        /// the Overlay canvas at 31000.
        /// </summary>
        private static void Ensure()
        {
            if (_root != null)
            {
                return;
            }

            _root = new GameObject("Palantir_Media");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            _root.AddComponent<UnityEngine.UI.CanvasScaler>();
            _root.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            // Starts invisible and never intercepts clicks.
            _group = _root.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _group.interactable = false;

            GameObject bg = new GameObject("Background");
            bg.transform.SetParent(_root.transform, false);
            UnityEngine.UI.Image bgImage = bg.AddComponent<UnityEngine.UI.Image>();
            bgImage.color = Color.black;
            RectTransform bgRect = bg.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero;
            bgRect.offsetMax = Vector2.zero;

            GameObject media = new GameObject("Media");
            media.transform.SetParent(_root.transform, false);
            _image = media.AddComponent<UnityEngine.UI.RawImage>();
            // The media layer is transparent until a picture or video frame is assigned, so only
            // the black backdrop shows.
            _image.color = new Color(1f, 1f, 1f, 0f);
            RectTransform mediaRect = media.GetComponent<RectTransform>();
            mediaRect.anchorMin = Vector2.zero;
            mediaRect.anchorMax = Vector2.one;
            mediaRect.offsetMin = Vector2.zero;
            mediaRect.offsetMax = Vector2.zero;

            // APIOnly means the player renders only to its texture property; OnVideoPrepared then
            // hands that texture to the RawImage.
            _video = _root.AddComponent<VideoPlayer>();
            _video.playOnAwake = false;
            _video.isLooping = true;
            _video.renderMode = VideoRenderMode.APIOnly;
            _video.audioOutputMode = VideoAudioOutputMode.Direct;
            _video.prepareCompleted += OnVideoPrepared;
        }

        /// <summary>
        /// Runs when Prepare finishes: starts playback and shows the video's texture at full
        /// opacity.
        /// </summary>
        private static void OnVideoPrepared(VideoPlayer src)
        {
            src.Play();
            if (_image != null && src.texture != null)
            {
                _image.texture = src.texture;
                _image.color = Color.white;
            }
        }

        /// <summary>
        /// Builds the canvas if needed and starts loading new media, then raises alpha from 0 to 1
        /// in unscaled time, so time scale does not slow it. A zero or negative duration skips the
        /// loop and jumps straight to 1.
        /// </summary>
        public static IEnumerator FadeIn(float duration)
        {
            Ensure();
            LoadMedia();

            float t = 0f;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                if (_group != null)
                {
                    _group.alpha = Mathf.Clamp01(t / duration);
                }

                yield return null;
            }

            if (_group != null)
            {
                _group.alpha = 1f;
            }
        }

        /// <summary>
        /// Fades from whatever alpha is current down to 0 and then stops any video. Lerp clamps its
        /// third argument, so t overshooting the duration still ends at 0.
        /// </summary>
        public static IEnumerator FadeOut(float duration)
        {
            if (_group == null)
            {
                yield break;
            }

            float t = 0f;
            float start = _group.alpha;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                _group.alpha = Mathf.Lerp(start, 0f, t / duration);
                yield return null;
            }

            _group.alpha = 0f;
            StopMedia();
        }

        /// <summary>
        /// Hides instantly without fading and stops video; the loaded image stays assigned.
        /// </summary>
        public static void Reset()
        {
            if (_group != null)
            {
                _group.alpha = 0f;
            }

            StopMedia();
        }

        /// <summary>
        /// Chooses a file from the folder matching TransitionMediaType: "Video" uses the video
        /// folder and extensions, "None" clears media, and any other value uses images.
        /// </summary>
        private static void LoadMedia()
        {
            string mediaType = Registration.Config.TransitionMediaType?.Value ?? "Image";
            if (mediaType == "None")
            {
                ClearMedia();
                return;
            }

            string folder = mediaType == "Video" ? VideoFolder : ImageFolder;
            string[] allowed = mediaType == "Video" ? VideoFormats : ImageFormats;
            // A missing folder is created, and this transition shows only the black backdrop.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                ClearMedia();
                return;
            }

            // Extensions are compared in lower case, so .PNG and .Mp4 also match.
            string[] options = Directory.GetFiles(folder)
                .Where(f => allowed.Contains(Path.GetExtension(f).ToLower()))
                .ToArray();

            if (options.Length == 0)
            {
                ClearMedia();
                return;
            }

            string chosen;
            if (options.Length == 1)
            {
                chosen = options[0];
            }
            else
            {
                // Avoids repeating the previous file: with a.png, b.png and c.png and b.png shown
                // last, the pick is between a.png and c.png. The fallback keeps the pool from
                // being empty.
                string[] pool = options.Where(f => f != _lastMedia).ToArray();
                if (pool.Length == 0)
                {
                    pool = options;
                }

                chosen = pool[UnityEngine.Random.Range(0, pool.Length)];
            }

            _lastMedia = chosen;
            string ext = Path.GetExtension(chosen).ToLower();

            // Videos load asynchronously: the URL is set and Prepare starts, and the image is only
            // updated later in OnVideoPrepared.
            if (VideoFormats.Contains(ext))
            {
                if (_video == null)
                {
                    return;
                }

                _video.Stop();
                _video.url = "file:///" + chosen.Replace("\\", "/");
                _video.Prepare();
            }
            else if (ImageFormats.Contains(ext))
            {
                // Any video still playing or preparing is stopped so it cannot overwrite the
                // picture.
                StopMedia();
                if (_image == null)
                {
                    return;
                }

                if (_loadImageMethod == null)
                {
                    // Looked up by name at run time; if the type or method cannot be found, the
                    // image is skipped and the previous texture stays.
                    Type convType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    _loadImageMethod = convType?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                }

                if (_loadImageMethod == null)
                {
                    return;
                }

                // The 2x2 size is a placeholder; LoadImage resizes the texture to the file's
                // dimensions. The previous picture's texture is released first.
                if (_image.texture is Texture2D old)
                {
                    UnityEngine.Object.Destroy(old);
                }

                Texture2D tex = new Texture2D(2, 2);
                // Reads the whole file synchronously on the calling frame, then LoadImage decodes
                // it into tex.
                _loadImageMethod.Invoke(null, new object[] { tex, File.ReadAllBytes(chosen) });
                _image.texture = tex;
                _image.color = Color.white;
            }
        }

        private static void StopMedia()
        {
            // Stop also cancels a preparation still under way, so it never starts playing later.
            if (_video != null)
            {
                _video.Stop();
            }
        }

        /// <summary>
        /// Empties the media layer and makes it transparent, leaving only the black backdrop.
        /// </summary>
        private static void ClearMedia()
        {
            StopMedia();
            if (_image != null)
            {
                _image.texture = null;
                _image.color = new Color(1f, 1f, 1f, 0f);
            }
        }
    }

    /// <summary>
    /// Red vignette and tint drawn below the Media canvas; Show creates it hidden and SetIntensity
    /// drives its opacity and colours from a progress value between 0 and 1.
    /// </summary>
    public static class Overlay
    {
        private static GameObject _root;
        private static CanvasGroup _group;
        private static UnityEngine.UI.Image _vignette;
        private static UnityEngine.UI.Image _tint;

        /// <summary>
        /// Built once and kept across scene loads; no GraphicRaycaster is added, so it never
        /// receives clicks.
        /// </summary>
        private static void Ensure()
        {
            if (_root != null)
            {
                return;
            }

            _root = new GameObject("Palantir_Overlay");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 31000;

            _root.AddComponent<UnityEngine.UI.CanvasScaler>();

            _group = _root.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _tint = CreateChild("Tint", _root.transform);
            _tint.color = new Color(0.6f, 0f, 0.1f, 0.08f);

            _vignette = CreateChild("Vignette", _root.transform);
            _vignette.sprite = BuildVignetteSprite();
            _vignette.color = new Color(0.2f, 0f, 0f, 1f);
        }

        private static UnityEngine.UI.Image CreateChild(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            UnityEngine.UI.Image img = go.AddComponent<UnityEngine.UI.Image>();
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return img;
        }

        /// <summary>
        /// Builds a 256 by 256 alpha mask: clear within 35% of the half-width from the centre,
        /// rising with a smooth step to opaque at the half-width and staying opaque in the corners.
        /// Example: normalized distance 0.675 gives (0.675 - 0.35) / 0.65 = 0.5 and alpha 0.5; a
        /// corner at about 1.41 clamps to 1.
        /// </summary>
        private static Sprite BuildVignetteSprite()
        {
            const int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            // Clamp stops the opaque edges from wrapping onto the opposite side when sampled.
            tex.wrapMode = TextureWrapMode.Clamp;

            Vector2 center = new Vector2(size / 2f, size / 2f);
            float maxDist = size / 2f;
            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center) / maxDist;
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 0.35f) / 0.65f));
                    pixels[(y * size) + x] = new Color(1f, 1f, 1f, a);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Creates the overlay on first use but leaves it invisible; SetIntensity makes it appear.
        /// </summary>
        public static void Show()
        {
            Ensure();
            if (_group != null)
            {
                _group.alpha = 0f;
            }
        }

        public static void Hide()
        {
            if (_group != null)
            {
                _group.alpha = 0f;
            }
        }

        /// <summary>
        /// Does nothing before Show has built the overlay.
        /// </summary>
        public static void SetIntensity(float progress)
        {
            if (_group == null || _vignette == null || _tint == null)
            {
                return;
            }

            float p = Mathf.Clamp01(progress);
            _group.alpha = p;

            // Pulse frequency grows from 2 to 8 radians per second and amplitude from 0 to 15% as
            // p rises, so the vignette throbs faster and harder; at p 0 the pulse is exactly 1.
            float pulse = 1f + (Mathf.Sin(Time.unscaledTime * (2f + (p * 6f))) * 0.15f * p);
            _vignette.color = new Color(
                Mathf.Lerp(0.2f, 0.6f, p),
                0f,
                Mathf.Lerp(0f, 0.1f, p),
                Mathf.Lerp(0f, 1f, p) * pulse);

            // Tint goes from transparent to 30% opacity while its red rises from 0.3 to 0.8,
            // replacing the colour set in Ensure.
            _tint.color = new Color(
                Mathf.Lerp(0.3f, 0.8f, p),
                0f,
                0.05f,
                Mathf.Lerp(0f, 0.3f, p));
        }
    }
}

namespace Palantir.Patches
{
    /// <summary>
    /// Harmony postfix: a zone the game considers inactive is reported active if it is in
    /// ForcedZones; an already active result is left alone.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "InActiveArea", new[] { typeof(Vector2i), typeof(Vector2i) })]
    public static class ZNetScene_InActiveArea
    {
        private static void Postfix(Vector2i zone, ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (Core.ZoneLoader.ForcedZones.Contains(zone))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// Postfix on the reverse question: a point the game calls outside the active area is treated
    /// as inside when its zone is forced.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "OutsideActiveArea", new[] { typeof(Vector3), typeof(Vector3) })]
    public static class ZNetScene_OutsideActiveArea
    {
        private static void Postfix(Vector3 point, ref bool __result)
        {
            if (!__result)
            {
                return;
            }

            if (Core.ZoneLoader.ForcedZones.Contains(ZoneSystem.GetZone(point)))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// After the game collects objects around a sector, adds the objects of every forced zone
    /// outside the searched square, so forced zones get their objects loaded without any zone being
    /// listed twice.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "FindSectorObjects", new[] { typeof(Vector2i), typeof(int), typeof(int), typeof(List<ZDO>), typeof(List<ZDO>) })]
    public static class ZDOMan_FindSectorObjects
    {
        private static void Postfix(ZDOMan __instance, Vector2i sector, int area, List<ZDO> sectorObjects)
        {
            if (Core.ZoneLoader.ForcedZones.Count == 0)
            {
                return;
            }

            // Rebuilds the square the original searched, ring by ring: the first inner loop adds
            // the top and bottom rows, the second the side columns without corners. Example:
            // sector (5,5) and area 1 give the nine zones from (4,4) to (6,6).
            HashSet<Vector2i> inFilter = new HashSet<Vector2i> { sector };
            for (int delta = 1; delta <= area; ++delta)
            {
                for (int x = sector.x - delta; x <= sector.x + delta; ++x)
                {
                    inFilter.Add(new Vector2i(x, sector.y - delta));
                    inFilter.Add(new Vector2i(x, sector.y + delta));
                }

                for (int y = sector.y - delta + 1; y <= sector.y + delta - 1; ++y)
                {
                    inFilter.Add(new Vector2i(sector.x - delta, y));
                    inFilter.Add(new Vector2i(sector.x + delta, y));
                }
            }

            foreach (Vector2i forcedZone in Core.ZoneLoader.ForcedZones)
            {
                if (!inFilter.Contains(forcedZone))
                {
                    __instance.FindObjects(forcedZone, sectorObjects);
                }
            }
        }
    }

    /// <summary>
    /// Returning false skips the game's method for a forced sector, so its objects are not gathered
    /// as distant ones; other sectors run unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "FindDistantObjects")]
    public static class ZDOMan_FindDistantObjects
    {
        private static bool Prefix(Vector2i sector)
        {
            return !Core.ZoneLoader.ForcedZones.Contains(sector);
        }
    }

    /// <summary>
    /// If the game's pass created nothing, pokes forced zones in turn and stops at the first one
    /// PokeLocalZone returns true for, so at most one forced zone is handled per call.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "CreateLocalZones")]
    public static class ZoneSystem_CreateLocalZones
    {
        private static void Postfix(ZoneSystem __instance, ref bool __result)
        {
            if (Core.ZoneLoader.ForcedZones.Count == 0 || __result)
            {
                return;
            }

            foreach (Vector2i zone in Core.ZoneLoader.ForcedZones)
            {
                if (__instance.PokeLocalZone(zone))
                {
                    __result = true;
                    break;
                }
            }
        }
    }
}
