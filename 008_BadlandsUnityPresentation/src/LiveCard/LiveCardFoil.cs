/*
 * Turns a card printing's finish and serial into a foil description and writes it into a material
 * for the "Badlands/Live Card Holo" shader. For picks a shared plain foil or a calibrated signed
 * one, then Apply sets the shader properties, the one signature keyword, the art-relative
 * positions and any depth or subject maps. Hold, Release and Clock share two global shader floats,
 * so a held time overrides real time for every material until it is released. AddSignatures takes
 * a recorded GraphicsStateCollection and adds, for each recorded pass of the shader, every
 * signature keyword variant it lacks.
 */
using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>A card's holographic treatment: what covers the face, and which signature it carries.</summary>
public sealed class LiveCardFoil
{
    /// <summary>
    /// Apply casts the member to float and sends it as _Style, so the declaration order is the
    /// number the shader reads; reordering or inserting members changes what existing foils show.
    /// </summary>
    public enum Kind
    {
        Holo,
        ReverseHolo,
        Etched,
        Cosmos,
        Rain,
    }

    /// <summary>
    /// The member's number indexes Keywords in Apply and is also sent as _Signature, so this order
    /// must match Keywords entry for entry; both hold 42 entries, with None at 0 matching
    /// "_SIGNATURE_NONE".
    /// </summary>
    public enum Signature
    {
        None,
        Phoenix,
        Midas,
        Deus,
        Snowman,
        Mirror,
        Return,
        Grail,
        Ascension,
        Double,
        Gluttony,
        Nexus,
        Alchemy,
        Radiance,
        Messenger,
        Martyr,
        Priestess,
        Imp,
        Salvager,
        Bear,
        Idol,
        Golem,
        Roar,
        Nemesis,
        Dancer,
        Temple,
        Scrapyard,
        GoldDragon,
        GoldKnight,
        Repair,
        Ignite,
        Archmage,
        Demonbound,
        Ixiala,
        Seraphina,
        Pestilence,
        Adelaide,
        Cleanup,
        Future,
        StartOver,
        Lance,
        Azuris,
    }

    /// <summary>
    /// Because this constant is named Shader, it hides the UnityEngine type inside the class, which
    /// is why the global calls below spell out UnityEngine.Shader. AddSignatures compares recorded
    /// shader names against it, so it must equal the shader's declared name exactly.
    /// </summary>
    public const string Shader = "Badlands/Live Card Holo";
    /// <summary>
    /// Prefix for Resources.Load paths in Apply: serial "X" loads "LiveCard/Holo/X-depth" and
    /// "LiveCard/Holo/X-subject".
    /// </summary>
    public const string MapFolder = "LiveCard/Holo/";

    /// <summary>The shader's one timebase, owned from here.</summary>
    private static readonly int ClockId = UnityEngine.Shader.PropertyToID("_CardClock");
    /// <summary>
    /// A flag rather than a bool: Clock treats any global value above 0.5 as held. Hold sets it to
    /// 1 and Release sets it to 0.
    /// </summary>
    private static readonly int ClockSetId = UnityEngine.Shader.PropertyToID("_CardClockSet");

    /// <summary>In the signatures' order: the index is the signature's number.</summary>
    internal static readonly string[] Keywords =
    {
        "_SIGNATURE_NONE",
        "_SIGNATURE_PHOENIX", "_SIGNATURE_MIDAS", "_SIGNATURE_DEUS", "_SIGNATURE_SNOWMAN",
        "_SIGNATURE_MIRROR", "_SIGNATURE_RETURN", "_SIGNATURE_GRAIL", "_SIGNATURE_ASCENSION",
        "_SIGNATURE_DOUBLE", "_SIGNATURE_GLUTTONY", "_SIGNATURE_NEXUS", "_SIGNATURE_ALCHEMY",
        "_SIGNATURE_RADIANCE", "_SIGNATURE_MESSENGER", "_SIGNATURE_MARTYR", "_SIGNATURE_PRIESTESS",
        "_SIGNATURE_IMP", "_SIGNATURE_SALVAGER", "_SIGNATURE_BEAR", "_SIGNATURE_IDOL",
        "_SIGNATURE_GOLEM", "_SIGNATURE_ROAR", "_SIGNATURE_NEMESIS", "_SIGNATURE_DANCER",
        "_SIGNATURE_TEMPLE", "_SIGNATURE_SCRAPYARD", "_SIGNATURE_GOLDDRAGON", "_SIGNATURE_GOLDKNIGHT",
        "_SIGNATURE_REPAIR", "_SIGNATURE_IGNITE", "_SIGNATURE_ARCHMAGE", "_SIGNATURE_DEMONBOUND",
        "_SIGNATURE_IXIALA", "_SIGNATURE_SERAPHINA", "_SIGNATURE_PESTILENCE", "_SIGNATURE_ADELAIDE",
        "_SIGNATURE_CLEANUP", "_SIGNATURE_FUTURE", "_SIGNATURE_STARTOVER", "_SIGNATURE_LANCE",
        "_SIGNATURE_AZURIS",
    };

    /// <summary>The shader's frame index for each face's frame name.</summary>
    private static readonly Dictionary<string, float> Frames = new Dictionary<string, float>
    {
        { "LiveCardFrame-Mana", 0 },
        { "LiveCardFrame-Fury", 1 },
        { "LiveCardFrame-Gold", 2 },
        { "LiveCardFrame-Sparks", 3 },
        { "LiveCardFrame-Universal", 4 },
        { "LiveCardFrame-Legend", 5 },
        { "LiveCardFrame-Wish", 6 },
    };

    /// <summary>The calibrated foil of each signed printing, by serial.</summary>
    private static readonly Dictionary<string, LiveCardFoil> Printings = new Dictionary<string, LiveCardFoil>
    {
        { "45513044", new LiveCardFoil(Kind.Etched, Signature.Phoenix) { ArtLines = 0, Points = new Vector4(0f, 0.3f, 0f, 0f) } },
        { "77741083", new LiveCardFoil(Kind.Etched, Signature.Midas) { ArtLines = 0.35f, Origin = new Vector2(0.88f, 0.55f) } },
        { "05897414", new LiveCardFoil(Kind.Rain, Signature.Deus) { Points = new Vector4(0.435f, 0.77f, 0.437f, 0.67f) } },
        { "19532483", new LiveCardFoil(Kind.Etched, Signature.Snowman) { ArtPoints = new Vector4(0.354f, 0.408f, 0.445f, 0.397f) } },
        { "48629632", new LiveCardFoil(Kind.Etched, Signature.Mirror) { ArtLines = 0.35f, FarEffect = 0.8f, Parallax = 0.025f, ArtOrigin = new Vector2(0.205f, 0.37f), ArtRadii = new Vector2(0.165f, 0.29f) } },
        { "38730047", new LiveCardFoil(Kind.Etched, Signature.Return) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.42f, 0.4f), ArtPoints = new Vector4(0.282f, 0.586f, 0.409f, 0.523f) } },
        { "88789910", new LiveCardFoil(Kind.Etched, Signature.Grail) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.47f, 0.3f) } },
        { "72674769", new LiveCardFoil(Kind.Etched, Signature.Ascension) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.585f, 0.135f) } },
        { "98626098", new LiveCardFoil(Kind.Etched, Signature.Double) { ArtLines = 0.35f, FarEffect = 0.8f } },
        { "55908212", new LiveCardFoil(Kind.Holo, Signature.Nexus) { ArtLines = 0.35f, FarEffect = 0.6f, ArtOrigin = new Vector2(0.472f, 0.237f) } },
        { "30947216", new LiveCardFoil(Kind.Etched, Signature.Gluttony) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.35f, 0.44f) } },
        { "88178219", new LiveCardFoil(Kind.Etched, Signature.Alchemy) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.72f, 0.285f), ArtPoints = new Vector4(0.785f, 0.59f, 0.925f, 0.51f) } },
        { "60343003", new LiveCardFoil(Kind.Etched, Signature.Radiance) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.417f, 0.332f) } },
        { "88397051", new LiveCardFoil(Kind.Etched, Signature.Messenger) { ArtLines = 0.35f, FarEffect = 0.8f } },
        { "76656966", new LiveCardFoil(Kind.Etched, Signature.Martyr) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.72f, 0.46f), ArtPoints = new Vector4(0.5f, 0.72f, 0.5f, 0.72f) } },
        { "01841562", new LiveCardFoil(Kind.Etched, Signature.Priestess) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.44f, 0.127f) } },
        { "63289985", new LiveCardFoil(Kind.Etched, Signature.Imp) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.508f, 0.423f), ArtPoints = new Vector4(0.355f, 0.346f, 0.395f, 0.33f) } },
        { "25191603", new LiveCardFoil(Kind.Etched, Signature.Salvager) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.5f, 0.64f), ArtPoints = new Vector4(0.58f, 0.515f, 0.45f, 0.115f) } },
        { "40168590", new LiveCardFoil(Kind.Etched, Signature.Bear) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.48f, 0.4f), ArtPoints = new Vector4(0.5f, 0.64f, 0.5f, 0.64f) } },
        { "05521611", new LiveCardFoil(Kind.Etched, Signature.Idol) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.5f, 0.66f), ArtPoints = new Vector4(0.43f, 0.319f, 0.537f, 0.319f) } },
        { "40205337", new LiveCardFoil(Kind.Etched, Signature.Golem) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.85f, 0.235f), ArtPoints = new Vector4(0.417f, 0.34f, 0.417f, 0.34f) } },
        { "03473430", new LiveCardFoil(Kind.Etched, Signature.Roar) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.42f, 0.272f), ArtPoints = new Vector4(0.372f, 0.212f, 0.444f, 0.205f) } },
        { "25228339", new LiveCardFoil(Kind.Etched, Signature.Nemesis) { ArtLines = 0.35f, FarEffect = 0.8f, ArtOrigin = new Vector2(0.583f, 0.317f) } },
        { "39271656", new LiveCardFoil(Kind.Etched, Signature.Dancer) { ArtLines = 0.35f, FarEffect = 0.3f, ArtOrigin = new Vector2(0.417f, 0.4f), ArtPoints = new Vector4(0.875f, 0.115f, 0.392f, 0.224f) } },
        { "69558161", new LiveCardFoil(Kind.Etched, Signature.Temple) { ArtLines = 0.35f, FarEffect = 0.6f, ArtOrigin = new Vector2(0.508f, 0.29f) } },
        { "60532013", new LiveCardFoil(Kind.Etched, Signature.Scrapyard) { ArtLines = 0.35f, FarEffect = 0.6f, ArtOrigin = new Vector2(0.3f, 0.62f), ArtPoints = new Vector4(0.17f, 0.19f, 0.89f, 0.49f) } },
        { "83205506", new LiveCardFoil(Kind.Etched, Signature.GoldDragon) { ArtLines = 0.35f, FarEffect = 0.6f, Parallax = 0.02f, ArtOrigin = new Vector2(0.515f, 0.6f) } },
        { "29355933", new LiveCardFoil(Kind.Etched, Signature.GoldKnight) { ArtLines = 0.35f, FarEffect = 0.6f, ArtOrigin = new Vector2(0.6f, 0.32f), ArtPoints = new Vector4(0.3f, 0.262f, 0.915f, 0.468f) } },
        { "53317036", new LiveCardFoil(Kind.Etched, Signature.Repair) { ArtLines = 0.35f, FarEffect = 0.6f, ArtOrigin = new Vector2(0.52f, 0.4f), ArtPoints = new Vector4(0.885f, 0.332f, 0.633f, 0.226f) } },
        { "43247671", new LiveCardFoil(Kind.Etched, Signature.Ignite) { ArtLines = 0.35f, FarEffect = 0.5f, ArtOrigin = new Vector2(0.505f, 0.257f), ArtPoints = new Vector4(0.2f, 0.24f, 0.84f, 0.215f) } },
        { "92019373", new LiveCardFoil(Kind.Etched, Signature.Archmage) { ArtLines = 0.35f, FarEffect = 0.6f } },
        { "73595582", new LiveCardFoil(Kind.Etched, Signature.Demonbound) { ArtLines = 0.35f, FarEffect = 0.6f } },
        { "89897306", new LiveCardFoil(Kind.Etched, Signature.Ixiala) { ArtLines = 0.35f, FarEffect = 0.6f, Parallax = 0.04f } },
        { "34048967", new LiveCardFoil(Kind.Etched, Signature.Seraphina) { ArtLines = 0.35f, FarEffect = 0.6f } },
        { "22017654", new LiveCardFoil(Kind.Etched, Signature.Pestilence) { ArtLines = 0.35f, FarEffect = 0.6f } },
        { "07157668", new LiveCardFoil(Kind.Etched, Signature.Adelaide) { ArtLines = 0.35f, FarEffect = 0.6f } },
        { "61912584", new LiveCardFoil(Kind.Etched, Signature.Cleanup) { ArtLines = 0.35f, FarEffect = 0.8f } },
        { "14579680", new LiveCardFoil(Kind.Etched, Signature.Future) { ArtLines = 0.35f, FarEffect = 0.8f } },
        { "36062479", new LiveCardFoil(Kind.Etched, Signature.StartOver) { ArtLines = 0.35f, FarEffect = 0.8f } },
        { "57883703", new LiveCardFoil(Kind.Etched, Signature.Lance) { ArtLines = 0.35f, FarEffect = 0.6f } },
        { "98708186", new LiveCardFoil(Kind.Etched, Signature.Azuris) { ArtLines = 0.35f, FarEffect = 0.6f } },
    };

    /// <summary>
    /// Single shared instance returned by For for every plain foil and for any signed serial
    /// missing from Printings. Its None signature makes Apply enable only "_SIGNATURE_NONE".
    /// </summary>
    private static readonly LiveCardFoil Plain = new LiveCardFoil(Kind.Holo, Signature.None) { ArtLines = 0.35f, FarEffect = 0.6f };

    /// <summary>
    /// The kind and signature are fixed here; the calibration values are set through object
    /// initializers, as in Printings and Plain.
    /// </summary>
    public LiveCardFoil(Kind kind, Signature signature = Signature.None)
    {
        Foil = kind;
        Signed = signature;
    }

    public Kind Foil { get; }
    public Signature Signed { get; }
    /// <summary>Where the signature sits on the art; <see cref="Origin"/> when unset.</summary>
    public Vector2? ArtOrigin { get; set; }
    /// <summary>The signature's own shape, as <c>begin x,y − end x,y</c> on the art.</summary>
    public Vector4? ArtPoints { get; set; }
    /// <summary>The signature's own width and height, instead of a stroke's length.</summary>
    public Vector2? ArtRadii { get; set; }
    /// <summary>
    /// The defaults below apply to any foil that does not set them. Printings and Plain override
    /// most of them.
    /// </summary>
    public float ArtLines { get; set; } = 1f;
    public float FarEffect { get; set; } = 2f;
    public float Parallax { get; set; } = 0.07f;
    /// <summary>
    /// Used only when ArtOrigin is unset, and already in card UV, so Apply passes it through
    /// without mapping it through the art rect.
    /// </summary>
    public Vector2 Origin { get; set; } = new Vector2(0.5f, 0.5f);
    /// <summary>
    /// Used only when neither ArtPoints nor ArtRadii is set. The default collapses both points onto
    /// the card centre.
    /// </summary>
    public Vector4 Points { get; set; } = new Vector4(0.5f, 0.5f, 0.5f, 0.5f);

    /// <summary>
    /// Maps a point given within the art rect (x,y offset, z,w size) to card UV and flips y. For
    /// example, rect (0.1, 0.2, 0.8, 0.5) and art (0.5, 0.4) give x = 0.1 + 0.4 = 0.5 and y = 1 −
    /// (0.2 + 0.2) = 0.6.
    /// </summary>
    private static Vector2 CardUv(Vector4 rect, Vector2 art) =>
        new Vector2(rect.x + art.x * rect.z, 1f - (rect.y + art.y * rect.w));

    /// <summary>Seconds since start, or the clock a still holds so a render reads at a proof's own
    /// moment.</summary>
    public static float Clock =>
        UnityEngine.Shader.GetGlobalFloat(ClockSetId) > 0.5f ? UnityEngine.Shader.GetGlobalFloat(ClockId) : Time.realtimeSinceStartup;

    /// <summary>Holds the foil still at the proof's own moment, for a render that must not read one
    /// frame here or another there.</summary>
    public static void Hold(float clock)
    {
        // Until Release is called, Clock returns this value instead of realtimeSinceStartup for
        // every caller, because both values are global and not per material.
        UnityEngine.Shader.SetGlobalFloat(ClockId, clock);
        UnityEngine.Shader.SetGlobalFloat(ClockSetId, 1f);
    }

    /// <summary>
    /// Release only lowers the flag. The last held time stays in _CardClock, but Clock ignores it
    /// while the flag is at or below 0.5.
    /// </summary>
    public static void Release() => UnityEngine.Shader.SetGlobalFloat(ClockSetId, 0f);

    /// <summary>The foil a printing wears, or null for one with none.</summary>
    public static LiveCardFoil For(string serial, Finish finish)
    {
        // Finish.Foil ignores the serial and returns Plain. Finish.Signature looks the serial up
        // and falls back to Plain when it is null or unknown. Any other finish returns null,
        // meaning no foil.
        switch (finish)
        {
            case Finish.Foil:
                return Plain;
            case Finish.Signature:
                // The null check is required because Dictionary.TryGetValue throws on a null key.
                return serial != null && Printings.TryGetValue(serial, out var signed) ? signed : Plain;
            default:
                return null;
        }
    }

    /// <summary>
    /// Checks only the calibration table. It says nothing about the finish, so For can still return
    /// Plain for a serial where this is true.
    /// </summary>
    public static bool HasSignature(string serial) => serial != null && Printings.ContainsKey(serial);

    /// <summary>Adds, for each recorded pass of the foil shader, the signature variants the
    /// collection does not hold yet, with the pass's recorded graphics states; returns how many
    /// were added.</summary>
    public static int AddSignatures(GraphicsStateCollection collection)
    {
        // With no collection there is nothing to expand, so the method reports zero added.
        if (collection == null)
        {
            return 0;
        }

        // Variants are grouped by pass plus their non-signature keywords. Each group collects the
        // signatures already recorded and the graphics states seen with any of them.
        var variants = new List<GraphicsStateCollection.ShaderVariant>();
        collection.GetVariants(variants);
        var passes = new Dictionary<string, SignedPass>();
        var states = new List<GraphicsStateCollection.GraphicsState>();
        foreach (var variant in variants)
        {
            if (variant.shader == null || variant.shader.name != Shader || variant.keywords == null)
            {
                continue;
            }

            // Position of the signature keyword within the variant's keyword array. If a variant
            // carried more than one, the last one found wins.
            var sets = -1;
            var unnamed = new List<string>();
            for (var i = 0; i < variant.keywords.Length; i++)
            {
                if (Array.IndexOf(Keywords, variant.keywords[i].name) >= 0)
                {
                    sets = i;
                }
                else
                {
                    unnamed.Add(variant.keywords[i].name);
                }
            }

            // Variants of this shader that have no signature keyword are skipped, so passes
            // recorded only without one are never expanded.
            if (sets < 0)
            {
                continue;
            }

            // Sorting makes the same keyword set produce the same key whatever order it was
            // recorded in.
            unnamed.Sort(StringComparer.Ordinal);
            // For example, subshader 0, pass 1 with other keywords "_B" and "_A" gives the key
            // "0.1 _A _B".
            var key = variant.passId.SubshaderIndex + "." + variant.passId.PassIndex + " " + string.Join(" ", unnamed);
            if (!passes.TryGetValue(key, out var pass))
            {
                // The first variant seen for a key becomes the template, together with its
                // signature position, for every variant added to that group later.
                pass = new SignedPass(variant, sets);
                passes[key] = pass;
            }

            pass.Has.Add(variant.keywords[sets].name);
            // Cleared so that states from the previous variant do not carry over into this
            // variant's group.
            states.Clear();
            collection.GetGraphicsStatesForVariant(variant, states);
            // States from every recorded signature variant of the pass are pooled, so each added
            // variant receives all of them.
            pass.States.AddRange(states);
        }

        var added = 0;
        foreach (var pass in passes.Values)
        {
            // For each group, every keyword in Keywords that was not recorded is added. A pass
            // recorded with 2 signatures gains 40 new variants.
            foreach (var keyword in Keywords)
            {
                if (pass.Has.Contains(keyword))
                {
                    continue;
                }

                // The template's array is cloned so that the recorded variant stays as it is. Only
                // the slot that held the signature keyword is replaced.
                var recorded = (LocalKeyword[])pass.Like.keywords.Clone();
                recorded[pass.At] = new LocalKeyword(pass.Like.shader, keyword);
                // With no recorded states, the variant is added on its own. Otherwise it is added
                // once per pooled state, which also registers the variant.
                if (pass.States.Count == 0)
                {
                    collection.AddVariant(pass.Like.shader, pass.Like.passId, recorded);
                }

                foreach (var state in pass.States)
                {
                    collection.AddGraphicsStateForVariant(pass.Like.shader, pass.Like.passId, recorded, state);
                }

                // Counts variants, not graphics states, so the return value matches the number of
                // keyword combinations added.
                added++;
            }
        }

        return added;
    }

    /// <summary>
    /// One group of recorded variants that differ only in their signature keyword.
    /// </summary>
    private sealed class SignedPass
    {
        internal SignedPass(GraphicsStateCollection.ShaderVariant like, int at)
        {
            Like = like;
            At = at;
        }

        /// <summary>
        /// Names of the signature keywords already recorded for the group, used to skip those
        /// keywords when adding.
        /// </summary>
        internal HashSet<string> Has { get; } = new HashSet<string>();
        internal List<GraphicsStateCollection.GraphicsState> States { get; } = new List<GraphicsStateCollection.GraphicsState>();
        internal GraphicsStateCollection.ShaderVariant Like { get; }
        internal int At { get; }
    }

    /// <summary>
    /// The face may be null. In that case _LiveArtRect is left as it was, and art-relative
    /// positions are mapped through the full card rect (0, 0, 1, 1).
    /// </summary>
    public void Apply(Material material, LiveCardFace face, string serial)
    {
        if (face != null)
        {
            material.SetVector("_LiveArtRect", face.ArtRect);
        }

        // These values are the same for every foil and are written on each call. Only the style,
        // frame, signature, the calibration properties, positions and maps differ between
        // printings.
        material.SetFloat("_Strength", 1f);
        material.SetFloat("_Tilt", 2.2f);
        material.SetFloat("_Rest", 0.55f);
        material.SetFloat("_Iridescence", 0.8f);
        material.SetFloat("_Sheen", 1f);
        material.SetFloat("_Relief", 1f);
        material.SetFloat("_Glitter", 1f);
        material.SetFloat("_Drift", 0.12f);
        material.SetFloat("_Bands", 4f);
        material.SetFloat("_Grain", 0.55f);
        material.SetFloat("_GrainLines", 110f);
        material.SetFloat("_LetterRim", 1.6f);
        material.SetFloat("_NearEffect", 0f);
        material.SetFloat("_DepthCurve", 2.5f);
        material.SetFloat("_DepthLayers", 1f);
        material.SetFloat("_Recess", 0.45f);
        material.SetFloat("_Exposure", 0.14f);
        material.SetFloat("_Border", 1f);
        material.SetVector("_BorderWidth", new Vector4(0.047f, 0.034f, 0f, 0f));
        material.SetFloat("_Style", (float)Foil);
        // Falls back to 4, the value the table gives "LiveCardFrame-Universal", when the face, its
        // frame name or the table entry is missing.
        material.SetFloat("_Frame", face?.FrameName != null && Frames.TryGetValue(face.FrameName, out var frame) ? frame : 4f);
        material.SetFloat("_Signature", (float)Signed);
        // Exactly one keyword is enabled and all the others are disabled. A material reused for
        // another printing therefore does not keep a previous signature's keyword.
        for (var i = 0; i < Keywords.Length; i++)
        {
            if (i == (int)Signed)
            {
                material.EnableKeyword(Keywords[i]);
            }
            else
            {
                material.DisableKeyword(Keywords[i]);
            }
        }

        material.SetFloat("_ArtLines", ArtLines);
        material.SetFloat("_FarEffect", FarEffect);
        material.SetFloat("_Parallax", Parallax);
        // Both textures are loaded from Resources on every call, whatever the signature.
        material.SetTexture("_CoinFlipbook", Resources.Load<Texture2D>("LiveCard/Holo/coin-flipbook"));
        material.SetTexture("_PhoenixShadow", Resources.Load<Texture2D>("LiveCard/Holo/temple-phoenix"));
        // With the full-card default, CardUv only flips y, so art-relative values become card UV
        // as they are.
        var art = face != null ? face.ArtRect : new Vector4(0f, 0f, 1f, 1f);
        var origin = ArtOrigin.HasValue ? CardUv(art, ArtOrigin.Value) : Origin;
        var points = Points;
        // ArtPoints takes precedence over ArtRadii. Each point is mapped through the art rect
        // separately, into begin x,y and end x,y in card UV.
        if (ArtPoints.HasValue)
        {
            var a = CardUv(art, new Vector2(ArtPoints.Value.x, ArtPoints.Value.y));
            var b = CardUv(art, new Vector2(ArtPoints.Value.z, ArtPoints.Value.w));
            points = new Vector4(a.x, a.y, b.x, b.y);
        }
        else if (ArtRadii.HasValue)
        {
            // Radii are scaled by the art rect's size and carry no offset, and z and w are zeroed.
            // For example, radii (0.165, 0.29) with rect size 0.8 × 0.5 become (0.132, 0.145, 0,
            // 0).
            points = new Vector4(ArtRadii.Value.x * art.z, ArtRadii.Value.y * art.w, 0f, 0f);
        }

        material.SetVector("_SignatureOrigin", origin);
        material.SetVector("_SignaturePoints", points);
        // A null serial or a missing resource leaves the map null and _HasDepth at 0. The shader
        // flag always tracks whether a texture was found.
        var depth = serial == null ? null : Resources.Load<Texture2D>(MapFolder + serial + "-depth");
        material.SetTexture("_DepthMap", depth);
        material.SetFloat("_HasDepth", depth != null ? 1f : 0f);
        // The subject map follows the same rule: _HasForeground is 1 only when "<serial>-subject"
        // loads.
        var subject = serial == null ? null : Resources.Load<Texture2D>(MapFolder + serial + "-subject");
        material.SetTexture("_ForegroundMap", subject);
        material.SetFloat("_HasForeground", subject != null ? 1f : 0f);
    }
}
