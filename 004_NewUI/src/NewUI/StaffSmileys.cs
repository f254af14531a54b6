using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using Unity.VectorGraphics;

namespace NewUI
{
    // Staff smileys: chat lines written by moderators and admins may carry smiley codes that
    // render as animated vector faces inside the line. Links are tagged first, then each
    // allowed code is swapped for a private-use marker; once the rich text is built, every
    // marker label is replaced by its face. Faces load their SVG art from the smileys
    // server and play their sound when tapped.
    public static class StaffSmileys
    {
        const string STATICS = "https://cdn.example/img/v3/smileys/";
        const float HEIGHT = 20f;

        class Smiley
        {
            /// <summary>
            /// Must not contain the marker character, or the replaced text could match MarkRx.
            /// </summary>
            public string Code;        // ":birthday:" etc
            public string File;        // anim/<File>.svg and sound/<File>.<SoundExt>
            public string SoundExt;    // null = no sound
            public bool AdminOnly;     // only usable by admins
            public float Width;        // displayed width; height is always HEIGHT
        }

        // A control character no font paints, so the marker can't collide with chat text.
        const char MARK = '\u0001';
        static readonly Regex MarkRx = new Regex(MARK + @"([0-9]+)" + MARK);

        /// <summary>
        /// Array order matters: the marker carries the index into this array, so reordering breaks
        /// lines already built in the same pass only.
        /// </summary>
        static readonly Smiley[] All = new Smiley[]
        {
            new Smiley { Code = ":gg:",       File = "gg",         Width = 33f },
            new Smiley { Code = ":fhaaa:",    File = "fhaaa",      SoundExt = "mp3", AdminOnly = true, Width = 64f },
            new Smiley { Code = ":banhammer:",  File = "banhammer", SoundExt = "wav", Width = 50f },
            new Smiley { Code = ":birthday:",   File = "birthday",   SoundExt = "wav", Width = 29f },
        };

        // Strips embedded <style> blocks from the SVG before import.
        static readonly Regex StyleRx = new Regex(@"<style[^>]*>.*?</style>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        static readonly Dictionary<string, UnityEngine.UIElements.VectorImage> images = new Dictionary<string, UnityEngine.UIElements.VectorImage>();
        static readonly Dictionary<string, List<Action<UnityEngine.UIElements.VectorImage>>> pendingImages = new Dictionary<string, List<Action<UnityEngine.UIElements.VectorImage>>>();
        static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        static AudioSource audioSource;
        static Runner host;

        static bool IsAdmin(Player p)     { return p != null && p.Status == "admin"; }
        static bool IsModerator(Player p) { return p != null && (p.Status == "moderator" || IsAdmin(p)); }

        // The smiley codes the given player may use.
        public static List<string> CodesFor(Player p)
        {
            var codes = new List<string>();
            if (!IsModerator(p)) return codes;
            foreach (var s in All)
                if (!s.AdminOnly || IsAdmin(p)) codes.Add(s.Code);
            return codes;
        }

        public static UnityEngine.UIElements.VisualElement LinkedRichText(
            string classes, string rawServerText, Player author, int iconSize = 14)
        {
            // Non-staff authors, empty text and text without a colon take the plain path
            // unchanged.
            if (string.IsNullOrEmpty(rawServerText) || !IsModerator(author) || rawServerText.IndexOf(':') < 0)
                return UITK.LinkedRichText(classes, rawServerText, iconSize);

            // Wrap links in <link> tags first so link taps keep working.
            string tagged = BradaRio.GenerateLinksWithTag(rawServerText);

            // Swap each allowed code for a padded marker carrying its index.
            bool any = false;
            foreach (var s in All)
            {
                if (s.AdminOnly && !IsAdmin(author)) continue;
                // Runs after link tagging, so a code inside a link is also replaced.
                if (tagged.Contains(s.Code))
                {
                    tagged = tagged.Replace(s.Code, " " + MARK + Array.IndexOf(All, s) + MARK + " ");
                    any = true;
                }
            }
            // Falls back to the original text, not the tagged text, when no allowed code was
            // found.
            if (!any) return UITK.LinkedRichText(classes, rawServerText, iconSize);

            var lbl = UITK.RichText(classes, tagged + "<sprite name=\"_\">", iconSize);

            // Replace each marker label by its animated face.
            var placeholders = new List<Label>();
            // Copies the labels first because the loop below changes the hierarchy being queried.
            lbl.Query<Label>().ForEach(placeholders.Add);
            foreach (var ph in placeholders)
            {
                var m = MarkRx.Match(ph.text ?? "");
                // Labels without a marker, or already detached, are left as they are.
                if (!m.Success || ph.parent == null) continue;
                var s = All[int.Parse(m.Groups[1].Value)];
                var face = Face(s);
                // Inserted at the marker's index so the face keeps the marker's place in the line.
                ph.parent.Insert(ph.parent.IndexOf(ph), face);
                ph.RemoveFromHierarchy();
            }
            // Bind link taps on the finished element.
            UITK.WireLinks(lbl);
            return lbl;
        }

        static UnityEngine.UIElements.VisualElement Face(Smiley s)
        {
            var ve = new UnityEngine.UIElements.VisualElement {
                name = "staff-smiley",
                pickingMode = PickingMode.Position
            };
            ve.AddToClassList("staff-smiley");
            ve.style.width = s.Width;
            ve.style.height = HEIGHT;
            ve.style.flexShrink = 0f;
            ve.style.alignSelf = Align.Center;
            ve.style.marginLeft = 2f;
            ve.style.marginRight = 2f;
            ve.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleToFit;
            ve.tooltip = s.Code;
            // The image arrives later, possibly after the face is shown; a failed load leaves the
            // face without art.
            LoadImage(s, img => { ve.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(img); });

            // Short pulse and tilt every 2.6 seconds.
            ve.schedule.Execute(() =>
            {
                // Real time keeps the animation running while game time is paused or scaled.
                float t = Time.realtimeSinceStartup % 2.6f;
                // Pulse rises 0 to 1 and back over the first 0.35 s of each 2.6 s cycle; example t
                // 0.175 gives 1, scale 1.12 and tilt -4.
                float pulse = t < 0.35f ? Mathf.Sin((t / 0.35f) * Mathf.PI) : 0f;
                ve.style.scale = new UnityEngine.UIElements.Scale(Vector3.one * (1f + 0.12f * pulse));
                ve.style.rotate = new UnityEngine.UIElements.Rotate(-4f * pulse);
            }).Every(33);

            // Tapping a face with a sound plays it.
            if (s.SoundExt != null)
                UITK.OnClick(ve, () => { PlaySound(s); });

            return ve;
        }

        static void LoadImage(Smiley s, Action<UnityEngine.UIElements.VectorImage> onLoaded)
        {
            if (images.TryGetValue(s.File, out var cached))
            {
                // A cached null means an earlier failed load; the callback is not called.
                if (cached != null) onLoaded(cached);
                return;
            }
            if (pendingImages.TryGetValue(s.File, out var waiting))
            {
                waiting.Add(onLoaded); // one download per file, shared by all waiting faces
                return;
            }
            // Records the first waiter before starting the fetch so later requests for the same
            // file join this list.
            pendingImages[s.File] = new List<Action<UnityEngine.UIElements.VectorImage>> { onLoaded };
            Host.StartCoroutine(FetchImage(s));
        }

        static System.Collections.IEnumerator FetchImage(Smiley s)
        {
            using (var req = UnityWebRequest.Get(STATICS + "anim/" + s.File + ".svg"))
            {
                yield return req.SendWebRequest();
                UnityEngine.UIElements.VectorImage img = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var raw = req.downloadHandler.text;
                        // Style blocks are removed before parsing so the importer never sees them.
                        using (var reader = new System.IO.StringReader(StyleRx.Replace(raw, "")))
                        {
                            var sceneInfo = Unity.VectorGraphics.SVGParser.ImportSVG(reader, 0f, 1f, 0, 0, false);
                            img = Unity.VectorGraphics.VectorUtils.BuildVectorImage(sceneInfo);
                        }
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogWarning("Staff smiley " + s.File + ": " + e.Message);
                    }
                }
                // Stored before waking waiters so faces created from now on hit the cache.
                images[s.File] = img; // a failed load is cached as null and not retried
                if (pendingImages.TryGetValue(s.File, out var waiting))
                {
                    pendingImages.Remove(s.File);
                    // On failure waiters are dropped without a call.
                    if (img != null)
                        foreach (var cb in waiting) cb(img);
                }
            }
        }

        static void PlaySound(Smiley s)
        {
            if (sounds.TryGetValue(s.File, out var clip)) { Play(clip); return; }
            // Failed sound loads are not cached, so each tap retries the download; taps during a
            // download start another one.
            Host.StartCoroutine(FetchSound(s));
        }

        static System.Collections.IEnumerator FetchSound(Smiley s)
        {
            // Anything other than "wav" is requested as MPEG.
            var type = s.SoundExt == "wav" ? AudioType.WAV : AudioType.MPEG;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(STATICS + "sound/" + s.File + "." + s.SoundExt, type))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                var clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) yield break;
                sounds[s.File] = clip;
                Play(clip);
            }
        }

        static void Play(AudioClip clip)
        {
            if (clip == null) return;
            // Created lazily on the shared host object so it survives scene loads.
            if (audioSource == null) audioSource = Host.gameObject.AddComponent<AudioSource>();
            // Honor the client's own volume setting - a staff smiley should never blast over
            // the user's own audio settings.
            float vol = SettingsMng.Instance != null ? SettingsMng.Instance.CurrentSoundVolumePercent / 100f : 1f;
            audioSource.PlayOneShot(clip, vol);
        }

        /// <summary>
        /// Lazily creates one hidden host kept across scene loads; it runs every download coroutine
        /// and carries the audio source.
        /// </summary>
        static Runner Host
        {
            get
            {
                if (host == null)
                {
                    var go = new GameObject("StaffSmileys") { hideFlags = HideFlags.HideInHierarchy };
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    host = go.AddComponent<Runner>();
                }
                return host;
            }
        }
        class Runner : MonoBehaviour {}
    }
}
