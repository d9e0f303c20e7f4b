/*
 * Provides the shared base for menu pages plus a sound helper. BuildPage sets up the canvas, an
 * optional black backdrop and a centered 640x480 page, then keeps the page and any corner panels
 * scaled to the HUD page scale by listening to HudSettings.Changed until OnDestroy. MenuAudio.Play
 * returns an AudioSource at once and fills and starts it once its clip has loaded, reusing clips
 * already loaded.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// Plays menu sounds from the game's sound folder, caching each loaded clip.
    /// </summary>
    public static class MenuAudio
    {
        /// <summary>
        /// Keyed by file name; a clip is stored only after a successful load, so a failed file is
        /// tried again on the next play.
        /// </summary>
        static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();

        public static AudioSource Play(MonoBehaviour host, string file, bool loop = false)
        {
            var go = new GameObject("Sound " + file);
            go.transform.SetParent(host.transform, false);
            var source = go.AddComponent<AudioSource>();
            source.spatialBlend = 0;
            source.loop = loop;
            source.playOnAwake = false;
            host.StartCoroutine(Load(file, clip =>
            {
                // The source may have been destroyed while loading; Unity's null check catches
                // that.
                if (source == null) return;
                source.clip = clip;
                source.Play();
                // One-shot sounds remove their object shortly after the clip ends; looping ones
                // stay until the host is destroyed.
                if (!loop) Object.Destroy(go, clip.length + 0.2f);
            }));
            return source;
        }

        static IEnumerator Load(string file, System.Action<AudioClip> done)
        {
            // A cached clip is handed over on the first coroutine step, so the source starts
            // playing inside the StartCoroutine call.
            if (cache.TryGetValue(file, out var cached)) { done(cached); yield break; }
            string path = System.IO.Path.Combine(GameFiles.Sound, file);
            // A missing file ends here without calling done, so the source is left without a clip.
            if (!System.IO.File.Exists(path)) yield break;
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.WAV))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("MenuAudio: could not load " + path + ": " + request.error);
                    yield break;
                }
                var clip = DownloadHandlerAudioClip.GetContent(request);
                cache[file] = clip;
                done(clip);
            }
        }
    }
    /// <summary>
    /// The unscaled 640x480 page.
    /// </summary>
    public abstract class MenuScreen : MonoBehaviour
    {
        public const int PageWidth = 640, PageHeight = 480;
        // The menu text colors: items dim, selected item lit, readouts green.
        public static readonly Color MenuInk = new Color32(128, 133, 74, 255);
        public static readonly Color MenuInkLit = new Color32(234, 239, 154, 255);
        public static readonly Color ReadoutInk = new Color32(181, 240, 0, 255);

        protected RectTransform Page { get; private set; }
        protected virtual int SortingOrder => 50;

        protected void BuildPage(bool blackBackdrop = true)
        {
            CockpitHud.CreateCanvas(gameObject, SortingOrder);
            if (blackBackdrop)
            {
                var backdrop = new GameObject("Backdrop", typeof(RectTransform)) { layer = gameObject.layer };
                var rect = (RectTransform)backdrop.transform;
                rect.SetParent(transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                backdrop.AddComponent<Image>().color = Color.black;
            }
            Page = HudUi.Node("Page", transform, 0, 0, PageWidth, PageHeight);
            // Centering pivot and anchors makes the page grow out from the screen center when
            // scaled.
            Page.pivot = Page.anchorMin = Page.anchorMax = new Vector2(0.5f, 0.5f);
            Page.anchoredPosition = Vector2.zero;
            ApplyScale();
            HudSettings.Changed += ApplyScale;
        }

        /// <summary>
        /// Subclasses that override this must call the base to drop the scale subscription.
        /// </summary>
        protected virtual void OnDestroy() => HudSettings.Changed -= ApplyScale;

        void ApplyScale()
        {
            // The scale is capped: a PageScale of 3 gives 2.25, so the page spans 1440 by 1080
            // units.
            float s = Mathf.Min(HudSettings.PageScale, 2.25f);
            Page.localScale = new Vector3(s, s, 1);
            foreach (var corner in corners) corner.localScale = new Vector3(s, s, 1);
        }

        readonly List<RectTransform> corners = new List<RectTransform>();

        /// <summary>
        /// A panel anchored at the bottom-right of the screen and scaled like the page.
        /// The caller places the panel contents in its local coordinates.
        /// </summary>
        protected RectTransform BuildScreenCorner(float width, float height, float margin = 16)
        {
            var rect = HudUi.Node("Screen corner", transform, 0, 0, width, height);
            // Pivot and anchors at the bottom-right corner, with the offset moving the panel
            // margin units left and up, so scaling grows it toward the screen center.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1, 0);
            rect.anchoredPosition = new Vector2(-margin, margin);
            corners.Add(rect);
            ApplyScale(); // corners built after the scale change show up already scaled
            return rect;
        }

        protected AudioSource Sound(string file, bool loop = false) => MenuAudio.Play(this, file, loop);

        /// <summary>The menu is the first screen, so it brings its own event system.</summary>
        public static void EnsureEventSystem()
        {
            // Creates one only when none exists, so a scene that already has an event system keeps
            // it.
            if (EventSystem.current != null || Object.FindAnyObjectByType<EventSystem>() != null) return;
            new GameObject("Menu EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        }
    }
}
