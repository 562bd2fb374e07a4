/*
 * Builds every sound effect once as an in-memory clip and plays it by id. Init fills a dictionary
 * from each Sfx id to a clip made by one of six generators (Blip, NoiseBurst, Thud, Groan,
 * Crackle, Swell). Each generator writes samples into a float array that Bake wraps as a mono
 * clip. Play places a clip at a world position, while PlayUI sends it through a 2D source added to
 * the host object. Both play calls do nothing until Init has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Every shipped sound, synthesised at load — white noise through a one-pole low-pass,
    /// shaped by an exponential envelope. No audio assets ship (the android-audio constraint
    /// makes .ogg the safe floor; synthesis sidesteps imports entirely), and the game is
    /// audibly alive from the first milestone. Forty lines of DSP beat forty imported files.
    /// </summary>
    public static class ProceduralAudio
    {
        /// <summary>
        /// Sample rate shared by every generator and by Bake; a clip's sample count is Rate times
        /// its duration, so a 0.05 s blip is 2205 samples.
        /// </summary>
        const int Rate = 44100;
        static readonly Dictionary<Sfx, AudioClip> Clips = new Dictionary<Sfx, AudioClip>();
        static AudioSource _uiSource;
        static bool _ready;

        public static void Init(GameObject host)
        {
            // A second Init returns here, so the host never gets a second AudioSource and the
            // clips are not rebuilt; nothing in this class clears the flag.
            if (_ready) return;
            _ready = true;
            _uiSource = host.AddComponent<AudioSource>();
            // A spatial blend of 0 makes the UI source fully 2D, so its sounds play at the same
            // level wherever the listener is.
            _uiSource.spatialBlend = 0f;
            _uiSource.volume = 0.55f;

            // An Sfx id with no entry here is skipped without a message by both Play and PlayUI.
            Clips[Sfx.UiClick]        = Blip(880, 0.05f, 0.5f);
            Clips[Sfx.Pickup]         = Blip(660, 0.09f, 0.6f, 990);
            Clips[Sfx.Eat]            = NoiseBurst(0.22f, 0.35f, 0.25f);
            Clips[Sfx.Drink]          = Blip(330, 0.18f, 0.4f, 220);
            Clips[Sfx.Craft]          = Blip(520, 0.12f, 0.55f, 780);
            Clips[Sfx.MeleeSwing]     = NoiseBurst(0.12f, 0.25f, 0.5f);
            Clips[Sfx.MeleeHit]       = Thud(0.14f, 0.9f);
            Clips[Sfx.Gunshot]        = NoiseBurst(0.25f, 1.0f, 0.85f, true);
            Clips[Sfx.DryFire]        = Blip(1200, 0.04f, 0.4f);
            Clips[Sfx.Reload]         = Blip(440, 0.07f, 0.5f, 550);
            Clips[Sfx.Place]          = Thud(0.18f, 0.8f);
            Clips[Sfx.StructureBreak] = NoiseBurst(0.45f, 0.9f, 0.4f);
            Clips[Sfx.Door]           = NoiseBurst(0.3f, 0.3f, 0.2f);
            Clips[Sfx.PlayerHurt]     = Thud(0.2f, 1.0f, 180);
            Clips[Sfx.PaleHit]        = Thud(0.12f, 0.8f, 140);
            Clips[Sfx.PaleDeath]      = NoiseBurst(0.5f, 0.6f, 0.3f);
            Clips[Sfx.Footstep]       = Thud(0.07f, 0.25f, 95);
            Clips[Sfx.Explosion]      = NoiseBurst(0.85f, 1.0f, 0.55f, true);
            Clips[Sfx.Creak]          = Groan(0.55f, 0.5f, 140, 85);
            Clips[Sfx.CollapseGroan]  = Groan(1.1f, 0.75f, 90, 45);
            Clips[Sfx.FireCrackle]    = Crackle(0.9f, 0.5f);
            Clips[Sfx.FireWhoosh]     = Swell(0.5f, 0.85f, 0.6f);
            Clips[Sfx.GlassBreak]     = NoiseBurst(0.16f, 0.8f, 0.95f, true);
            Clips[Sfx.WindGust]       = Swell(2.4f, 0.4f, 0.18f);
        }

        public static void Play(Sfx id, Vector3 pos, float volume = 1f)
        {
            if (!_ready || !Clips.TryGetValue(id, out var clip)) return;
            AudioSource.PlayClipAtPoint(clip, pos, volume);
        }

        public static void PlayUI(Sfx id, float volume = 1f)
        {
            if (!_ready || _uiSource == null) return;
            if (Clips.TryGetValue(id, out var clip)) _uiSource.PlayOneShot(clip, volume);
        }

        static AudioClip Bake(string name, float[] data)
        {
            // One channel, not streamed, with the sample count equal to the array length, so the
            // clip's length is exactly the generated duration.
            var c = AudioClip.Create(name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// A sine wave with a linear pitch slide from freq to slideTo when slideTo is positive,
        /// under an exp(-4.5t) fade that ends near 1.1% of its start level.
        /// </summary>
        static AudioClip Blip(float freq, float dur, float vol, float slideTo = -1f)
        {
            int n = (int)(Rate * dur);
            var d = new float[n];
            float ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float f = slideTo > 0 ? Mathf.Lerp(freq, slideTo, t) : freq;
                // The phase is accumulated sample by sample rather than computed as sin(2πft), so
                // the wave stays continuous while the frequency slides.
                ph += 2 * Mathf.PI * f / Rate;
                d[i] = Mathf.Sin(ph) * vol * Mathf.Exp(-4.5f * t);
            }
            return Bake("blip", d);
        }

        static AudioClip NoiseBurst(float dur, float vol, float lowpass = 0.5f, bool punch = false)
        {
            int n = (int)(Rate * dur);
            var d = new float[n];
            // The fixed seed makes every NoiseBurst start from the same noise sequence on every
            // run; bursts differ only in length, filter and envelope.
            var rng = new System.Random(1234);
            float prev = 0;
            // One-pole low-pass coefficient: with lowpass 0.85, a is 0.15, so each sample moves
            // 15% of the way toward the new white sample. The 0.02 floor keeps a lowpass of 1 from
            // freezing the output at zero.
            float a = Mathf.Clamp01(1f - lowpass);                 // lower = darker
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float white = (float)(rng.NextDouble() * 2 - 1);
                prev = Mathf.Lerp(prev, white, Mathf.Max(0.02f, a));
                // A punch decay falls to about 0.01% by the end, against about 0.7% for the plain
                // decay.
                float env = punch ? Mathf.Exp(-9f * t) : Mathf.Exp(-5f * t);
                d[i] = prev * vol * env;
            }
            return Bake("noise", d);
        }

        static AudioClip Thud(float dur, float vol, float tone = 95f)
        {
            int n = (int)(Rate * dur);
            var d = new float[n];
            var rng = new System.Random(99);
            float ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                // Pitch falls to 60% of tone by the end; a tone of 180 ends near 108 Hz.
                float f = tone * (1f - t * 0.4f);
                ph += 2 * Mathf.PI * f / Rate;
                float body = Mathf.Sin(ph) * Mathf.Exp(-7f * t);
                // The noise layer decays at exp(-20t), so it only colours the attack.
                float grit = (float)(rng.NextDouble() * 2 - 1) * 0.15f * Mathf.Exp(-20f * t);
                d[i] = (body + grit) * vol;
            }
            return Bake("thud", d);
        }

        static AudioClip Groan(float dur, float vol, float fromHz, float toHz)
        {
            int n = (int)(Rate * dur);
            var d = new float[n];
            var rng = new System.Random(7);
            float ph = 0, prev = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                // Two slow sines shift the pitch by up to ±9% to give the groan an uneven wobble.
                float wob = 1f + 0.06f * Mathf.Sin(t * 34f) + 0.03f * Mathf.Sin(t * 91f);
                float f = Mathf.Lerp(fromHz, toHz, t) * wob;
                ph += 2 * Mathf.PI * f / Rate;
                float white = (float)(rng.NextDouble() * 2 - 1);
                prev = Mathf.Lerp(prev, white, 0.06f);
                // A half-sine envelope that peaks near t = 0.43 and reaches zero at t = 1/1.15, so
                // the last ~13% of the clip is silent.
                float env = Mathf.Sin(Mathf.Clamp01(t * 1.15f) * Mathf.PI);
                d[i] = (Mathf.Sin(ph) * 0.8f + prev * 0.45f) * vol * env;
            }
            return Bake("groan", d);
        }

        static AudioClip Crackle(float dur, float vol)
        {
            int n = (int)(Rate * dur);
            var d = new float[n];
            var rng = new System.Random(41);
            float prev = 0, env = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float white = (float)(rng.NextDouble() * 2 - 1);
                prev = Mathf.Lerp(prev, white, 0.05f);
                // At 0.0018 per sample a pop starts about 79 times a second. Each pop's level
                // decays by 0.986 per sample, halving in roughly 49 samples (about 1.1 ms).
                if (rng.NextDouble() < 0.0018) env = (float)rng.NextDouble() * 1.4f;   // pops
                env *= 0.986f;
                // The outer half-sine reaches zero at t = 1/1.05, leaving about the last 5%
                // silent.
                float e = Mathf.Sin(Mathf.Clamp01(t * 1.05f) * Mathf.PI);
                d[i] = (prev * 0.5f + white * env) * vol * e;
            }
            return Bake("crackle", d);
        }

        static AudioClip Swell(float dur, float vol, float lowpass)
        {
            int n = (int)(Rate * dur);
            var d = new float[n];
            var rng = new System.Random(23);
            float prev = 0;
            float a = Mathf.Clamp01(1f - lowpass);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float white = (float)(rng.NextDouble() * 2 - 1);
                prev = Mathf.Lerp(prev, white, Mathf.Max(0.02f, a));
                // The envelope is squared at output, giving a sin² swell that fades in and out
                // more softly than a plain half-sine.
                float env = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                d[i] = prev * vol * env * env;
            }
            return Bake("swell", d);
        }
    }
}
