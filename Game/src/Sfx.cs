using System;
using UnityEngine;

// The effects are synthesised at start-up rather than shipped as files.
public static class Sfx
{
    /// <summary>
    /// Every sample offset below is in samples at this rate. For example, 0.45 s is 19845 samples
    /// and 2000 samples is about 45 ms.
    /// </summary>
    private const int Rate = 44100;
    private static AudioClip[] moves, captures;
    private static AudioClip end;
    private static AudioSource source;

    // Partials of a strike: frequency, loudness and decay rate. Wood gives the
    // low body of the sound, Stone the bright click on top.
    private static readonly float[,] Wood = { { 165, 1.0f, 30 }, { 322, 0.6f, 42 }, { 590, 0.36f, 60 }, { 940, 0.20f, 85 } };
    /// <summary>
    /// Each row is frequency in Hz, loudness and decay per second. Knock reads exactly four rows
    /// from each table.
    /// </summary>
    private static readonly float[,] Stone = { { 1280, 0.34f, 95 }, { 2530, 0.24f, 140 }, { 4170, 0.13f, 200 }, { 6240, 0.06f, 280 } };

    /// <summary>
    /// This must run before Move, Capture or Win, which use source and the clips it fills.
    /// </summary>
    public static void Init(GameObject host)
    {
        source = host.AddComponent<AudioSource>();
        // The fixed seed makes the same set of variations on every start. Each clip still differs
        // from the others because they all draw from this one sequence.
        var rng = new System.Random(11);

        // Several variants of each sound are built, and Play picks one at random so repeated moves
        // do not sound identical.
        moves = new AudioClip[5];
        captures = new AudioClip[3];
        for (int i = 0; i < moves.Length; i++)
            moves[i] = Make(0.45f, d => { Knock(d, rng, 0, 1.0f, 1f); Knock(d, rng, .05f, .16f, 1.1f); });

        // Three strikes in quick succession: the captured piece knocked off,
        // then the capturing one set down.
        for (int i = 0; i < captures.Length; i++)
            captures[i] = Make(0.6f, d => { Knock(d, rng, 0, .55f, 2.6f); Knock(d, rng, .1f, 1f, 1.1f); Knock(d, rng, .155f, .18f, 1.2f); });

        // A rolled G major chord, each note with two bell-like overtones.
        end = Make(1.6f, d =>
        {
            // G3, B3, D4 and G4, each entering 0.14 s after the previous one.
            float[] notes = { 196, 247, 294, 392 };
            for (int i = 0; i < notes.Length; i++) { Ring(d, i * .14f, notes[i], .5f, 5); Ring(d, i * .14f, notes[i] * 3.93f, .12f, 16); Ring(d, i * .14f, notes[i] * 9.5f, .04f, 40); }
        });
    }

    // One decaying sine partial, added from the start time on.
    private static void Ring(float[] data, float start, float frequency, float loudness, float fade)
    {
        // The partial is added from the start time to the end of the buffer. For example, start
        // .05 begins at sample 2205, and t is counted from there.
        for (int s = (int)(start * Rate); s < data.Length; s++)
        {
            float t = s / (float)Rate - start;
            data[s] += loudness * Mathf.Exp(-t * fade) * Mathf.Sin(2 * Mathf.PI * frequency * t);
        }
    }

    // A strike, added on top of whatever is already in the buffer. "stone"
    // scales the bright partials.
    private static void Knock(float[] data, System.Random rng, float start, float loudness, float stone)
    {
        // Returns a factor in [1 - amount, 1 + amount]. Vary(.05f) gives 0.95 to 1.05.
        float Vary(float amount) => 1 + ((float)rng.NextDouble() * 2 - 1) * amount;

        // The partials are detuned together and each one slightly on its own,
        // so no two strikes sound the same.
        float same = Vary(.05f);
        // The loop runs four times because Wood and Stone each have four rows.
        for (int i = 0; i < 4; i++)
        {
            Ring(data, start, Wood[i, 0] * same * Vary(.015f), Wood[i, 1] * loudness * Vary(.15f), Wood[i, 2]);
            Ring(data, start, Stone[i, 0] * same * Vary(.03f), Stone[i, 1] * loudness * stone * Vary(.2f), Stone[i, 2]);
        }

        // A short burst of noise for the attack.
        for (int s = (int)(start * Rate), i = 0; s < data.Length && i < 400; s++, i++)
            data[s] += loudness * .3f * Mathf.Exp(-i / 45f) * ((float)rng.NextDouble() * 2 - 1);
    }

    // Fills the raw sound, adds a few echoes, smooths it with a low-pass filter,
    // fades out the tail and normalises it.
    private static AudioClip Make(float seconds, Action<float[]> fill)
    {
        // This echo delay is in samples: 1010 is about 23 ms. The other two, 1630 and 2390, are
        // about 37 and 54 ms.
        const int firstEcho = 1010;

        // The buffer length is fixed by the duration. Anything a fill places past it is cut off,
        // so a note starting after the end is silent.
        float[] raw = new float[(int)(seconds * Rate)];
        fill(raw);

        float[] data = new float[raw.Length];
        float held = 0, peak = .001f;
        for (int s = 0; s < data.Length; s++)
        {
            float pass = raw[s];

            // Echoes for a sense of room.
            const int secondEcho = 1630;
            // The echoes read raw, not data, so echoes never feed back into themselves.
            if (s > firstEcho) pass += .16f * raw[s - firstEcho];
            if (s > secondEcho) pass += .11f * raw[s - secondEcho];
            if (s > 2390) pass += .07f * raw[s - 2390];

            // This is a one-pole low-pass filter. Each sample moves 62% of the way toward the
            // input, which softens the noise burst and the highest partials.
            held += .62f * (pass - held);

            // Fade out over the last samples so the clip doesn't end in a click.
            data[s] = held * Mathf.Clamp01((data.Length - s) / 2000f);

            // Peak starts at .001 so a silent buffer does not divide by zero below.
            peak = Mathf.Max(peak, Mathf.Abs(data[s]));
        }

        // Normalised to a little below full scale.
        for (int s = 0; s < data.Length; s++)
            data[s] *= .9f / peak;

        // The clip is mono and not streamed, at the same rate the samples were built for.
        var clip = AudioClip.Create("sfx", data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Play(AudioClip[] versions, float volume)
    {
        // Unity's int Range excludes its maximum, so every index from 0 to Length - 1 can be
        // picked.
        source.PlayOneShot(versions[UnityEngine.Random.Range(0, versions.Length)], volume);
    }

    public static void Move() => Play(moves, .8f);
    public static void Capture() => Play(captures, .95f);
    public static void Win() => source.PlayOneShot(end, .6f);
}
