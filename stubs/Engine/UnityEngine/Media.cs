// Stand-in for the engine's audio (inert: values held, Play sets isPlaying), particle systems
// (values held, Play/Stop tracked), animation curves (Evaluate real) and the video player (inert).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed partial class AudioClip : Object
    {
        public float length { get; internal set; }
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 2;
        public int frequency { get; internal set; } = 44100;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = frequency == 0 ? 0 : (float)lengthSamples / frequency };
    }

    /// <summary>Makes no sound. isPlaying turns true on Play and false on Stop, or once the clip's length has passed (unless looping).</summary>
    public partial class AudioSource : Behaviour
    {
        double startedAt = -1;
        float pausedAt = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => startedAt >= 0 && (loop || clip == null || clip.length <= 0 || Time.unscaledTimeAsDouble - startedAt < clip.length);
        public float time
        {
            get => pausedAt >= 0 ? pausedAt : startedAt < 0 ? 0f : clip != null && clip.length > 0 ? (float)((Time.unscaledTimeAsDouble - startedAt) % clip.length) : (float)(Time.unscaledTimeAsDouble - startedAt);
            set { if (startedAt >= 0) startedAt = Time.unscaledTimeAsDouble - value; if (pausedAt >= 0) pausedAt = value; }
        }
        public void Play() { startedAt = Time.unscaledTimeAsDouble; pausedAt = -1; }
        /// <summary>
        /// The delay argument is ignored and playback starts at once in this stub, unlike Unity,
        /// which waits the given number of samples before starting.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void Stop() { startedAt = -1; pausedAt = -1; }
        public void Pause() { if (startedAt >= 0) { pausedAt = time; startedAt = -1; } }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which plays the clip once over the current
        /// sound without changing clip or isPlaying.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        /// <summary>
        /// The volume scale is ignored and nothing plays, unlike Unity, which plays the clip once
        /// at volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    /// <summary>Emits nothing; isPlaying follows Play/Stop (and the duration, when not looping).</summary>
    public partial class ParticleSystem : Component
    {
        double startedAt = -1;
        internal float duration = 5f;
        internal MinMaxCurve startSize = 1f;
        internal bool looping = true, playOnAwake = true, emissionEnabled = true;
        internal MinMaxGradient startColor = Color.white;
        public bool isPlaying => startedAt >= 0 && (looping || Time.timeAsDouble - startedAt < duration);
        public bool isStopped => !isPlaying;
        public float time => startedAt < 0 ? 0f : (float)(Time.timeAsDouble - startedAt);
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            startedAt = Time.timeAsDouble;
            if (withChildren) foreach (var c in Children()) c.startedAt = startedAt;
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren)
        {
            startedAt = -1;
            if (withChildren) foreach (var c in Children()) c.startedAt = -1;
        }
        /// <summary>
        /// An empty body in this stub: isPlaying and time keep running, unlike Unity, where pausing
        /// freezes the system and its children.
        /// </summary>
        public void Pause(bool withChildren = true) { }
        /// <summary>
        /// An empty body in this stub, unlike Unity, where Clear removes all live particles from
        /// the system and, by default, its children.
        /// </summary>
        public void Clear(bool withChildren = true) { }
        IEnumerable<ParticleSystem> Children() => gameObject.GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

        /// <summary>Like the engine's modules: a view whose setters write through to the system.</summary>
        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.looping; set => ps.looping = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }
        public partial struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public partial struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public partial struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Evaluate is a cubic Hermite between the keys (using their tangents), clamped outside them.</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve() { k = Array.Empty<Keyframe>(); }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = (value ?? Array.Empty<Keyframe>()).OrderBy(x => x.time).ToArray(); }
        public int length => k.Length;
        public Keyframe this[int index] => k[index];
        /// <summary>Sets the key's in and out tangents to the slope between its neighbours (weight ignored).</summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= k.Length) return;
            var a = k[Math.Max(0, index - 1)]; var b = k[Math.Min(k.Length - 1, index + 1)];
            float slope = b.time == a.time ? 0f : (b.value - a.value) / (b.time - a.time);
            k[index].inTangent = slope; k[index].outTangent = slope;
        }
        public float Evaluate(float t)
        {
            if (k.Length == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (t > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tan = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tan), new Keyframe(timeEnd, valueEnd, tan, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Evaluate is real: colour and alpha keys are blended separately.</summary>
    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set => ck = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set => ak = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        static float Blend<TK>(TK[] keys, float t, Func<TK, float> time, Func<TK, float> value)
        {
            if (keys.Length == 0) return 1f;
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i]))
                {
                    float span = time(keys[i]) - time(keys[i - 1]);
                    return Mathf.LerpUnclamped(value(keys[i - 1]), value(keys[i]), span <= 0f ? 1f : (t - time(keys[i - 1])) / span);
                }
            return value(keys[keys.Length - 1]);
        }
        public Color Evaluate(float time)
        {
            return new Color(Blend(ck, time, k => k.time, k => k.color.r), Blend(ck, time, k => k.time, k => k.color.g),
                             Blend(ck, time, k => k.time, k => k.color.b), Blend(ak, time, k => k.time, k => k.alpha));
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public sealed partial class VideoClip : Object
    {
        public ulong frameCount { get; set; }
        public double frameRate { get; set; } = 30;
        public double length => frameRate == 0 ? 0 : frameCount / frameRate;
        public uint width { get; set; }
        public uint height { get; set; }
    }

    /// <summary>Decodes nothing: Prepare completes on the next frame with no texture; seeks complete at once.</summary>
    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public event EventHandler prepareCompleted, seekCompleted, started, loopPointReached;
        public event FrameReadyEventHandler frameReady;
        long _frame = -1;
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Always null in this stub, unlike Unity, which returns the texture holding the current
        /// decoded frame once the player is prepared.
        /// </summary>
        public Texture texture => null;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public ulong frameCount => clip?.frameCount ?? 0;
        public float frameRate => (float)(clip?.frameRate ?? 0);
        public double length => clip?.length ?? 0;
        public double time { get; set; }
        public long frame
        {
            get => _frame;
            set { _frame = value; seekCompleted?.Invoke(this); if (sendFrameReadyEvents) frameReady?.Invoke(this, value); }
        }
        public void Prepare() => StandIn.EngineLoop.Later(0f, () => { isPrepared = true; prepareCompleted?.Invoke(this); });
        public void Play() { isPrepared = true; isPlaying = true; started?.Invoke(this); }
        public void Pause() => isPlaying = false;
        public void Stop() { isPlaying = false; _frame = -1; }
    }
}
