using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Badlands.Unity.Presentation;

/// <summary>
/// Carries the duel scene's light onto the table.
///
/// <para>A look sets the sun's colour and intensity, the trilight ambient
/// colours, and the colour grade volume's profile, and writes the mats' terms
/// into shader globals: the mat light (colour in xyz, strength in w), the mats'
/// key and toning, their extents, the rim of light and its two colours.</para>
///
/// <para>The global volumes of the scene other than the table's own are read back
/// into two further globals, so the mats can undo the scene's tonemapping, colour
/// adjustments and white balance.</para>
///
/// <para>Does nothing with null references, so a scene without a table behaves
/// as it always did.</para>
/// </summary>
[ExecuteAlways]
public sealed class TableLighting : MonoBehaviour
{
    // The shader globals the table's materials read.
    public const string MatLightProperty = "_BadlandsTableLight";
    /// <summary>
    /// Holds the mats' key in x and toning in y.
    /// </summary>
    public const string MatToneProperty = "_BadlandsMatTone";
    public const string MatEdgeProperty = "_BadlandsMatEdge";
    /// <summary>
    /// Holds rim width, idle brightness, choosing brightness and corner chamfer in x to w.
    /// </summary>
    public const string MatRimProperty = "_BadlandsMatRim";
    public const string RimNearProperty = "_BadlandsRimNear";
    public const string RimFarProperty = "_BadlandsRimFar";
    /// <summary>
    /// Holds a neutral-tonemapping flag, contrast and saturation factors, and an on flag in w; all
    /// zero when nothing needs undoing.
    /// </summary>
    public const string MatUntoneProperty = "_BadlandsMatUntone";
    /// <summary>
    /// Holds the white balance's LMS coefficients in xyz.
    /// </summary>
    public const string MatUnbalanceProperty = "_BadlandsMatUnbalance";
    public const string FlashProperty = "_BadlandsFlash";

    // The mats' aspect and how far their ends run under the frame.
    public const float MatAspect = 3.2f;
    /// <summary>
    /// Together with the aspect, sent in z and w of the edge global.
    /// </summary>
    public const float MatEndsUnderFrame = 0.018f;

    // The size of the chamfer on the mats' corners.
    public const float MatCornerChamfer = 0.047f;

    // Below this quality level the bloom volume stays off.
    public const int LowestQualityWithBloom = 2;

    private static readonly int MatLightId = Shader.PropertyToID(MatLightProperty);
    private static readonly int MatToneId = Shader.PropertyToID(MatToneProperty);
    private static readonly int MatEdgeId = Shader.PropertyToID(MatEdgeProperty);
    private static readonly int MatRimId = Shader.PropertyToID(MatRimProperty);
    private static readonly int RimNearId = Shader.PropertyToID(RimNearProperty);
    private static readonly int RimFarId = Shader.PropertyToID(RimFarProperty);
    private static readonly int FlashId = Shader.PropertyToID(FlashProperty);
    private static readonly int MatUntoneId = Shader.PropertyToID(MatUntoneProperty);
    private static readonly int MatUnbalanceId = Shader.PropertyToID(MatUnbalanceProperty);

    [SerializeField] private TableLook look;
    [SerializeField] private Light sun;
    [SerializeField] private Volume gradeVolume;
    [SerializeField] private Volume bloomVolume;

    /// <summary>
    /// Records that this component took the reduced-detail hold, so OnDisable releases only a hold
    /// it took.
    /// </summary>
    private bool reducing;

    /// <summary>The look applied last.</summary>
    public TableLook Look => look;

    /// <summary>The scene's sun.</summary>
    public Light Sun { get => sun; set => sun = value; }

    /// <summary>The volume carrying the colour grade.</summary>
    public Volume GradeVolume { get => gradeVolume; set => gradeVolume = value; }

    /// <summary>The volume carrying the mats' bloom.</summary>
    public Volume BloomVolume { get => bloomVolume; set => bloomVolume = value; }

    /// <summary>Applies a look to the light, the ambient, the mats and the grade.</summary>
    public void Apply(TableLook lit)
    {
        if (lit == null)
        {
            return;
        }

        // Stored before use so Flash can draw back toward this look's light.
        look = lit;

        if (sun != null)
        {
            sun.color = lit.LightColour;
            sun.intensity = lit.LightIntensity;
        }

        // Trilight ambient from the look's three colours.
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = lit.AmbientSky;
        RenderSettings.ambientEquatorColor = lit.AmbientEquator;
        RenderSettings.ambientGroundColor = lit.AmbientGround;

        // The mat light's colour in xyz and its strength in w.
        Color mat = lit.MatLight;
        Shader.SetGlobalVector(MatLightId, new Vector4(
            mat.r, mat.g, mat.b, lit.MatLightStrength));

        // The mats' key and toning.
        Shader.SetGlobalVector(MatToneId, new Vector4(lit.MatKey, lit.MatToning, 0f, 0f));

        // The mats' extents and the rim of light along them.
        Shader.SetGlobalVector(MatEdgeId, new Vector4(0f, 0f, MatAspect, MatEndsUnderFrame));
        Shader.SetGlobalVector(MatRimId, new Vector4(
            lit.RimWidth, lit.RimIdle, lit.RimChoosing, MatCornerChamfer));
        Shader.SetGlobalColor(RimNearId, lit.RimNear);
        Shader.SetGlobalColor(RimFarId, lit.RimFar);

        if (gradeVolume != null)
        {
            // A null grade leaves the volume with no profile and turns it off.
            gradeVolume.sharedProfile = lit.Grade;
            gradeVolume.enabled = lit.Grade != null;
        }

        // Re-read after the grade changes, though the table's own volumes are excluded from the
        // untone.
        HandUntone();
    }

    private void HandUntone()
    {
        Shader.SetGlobalVector(MatUntoneId, Untone());
        Shader.SetGlobalVector(MatUnbalanceId, Unbalance());
    }

    private Vector4 Unbalance()
    {
        float temperature = 0f;
        float tint = 0f;
        foreach (Volume volume in SceneVolumes())
        {
            if (volume.sharedProfile.TryGet(out WhiteBalance balance) && balance.active)
            {
                temperature += balance.temperature.overrideState
                    ? balance.temperature.value : 0f;
                tint += balance.tint.overrideState ? balance.tint.value : 0f;
            }
        }

        // Zero temperature and tint give coefficients for no change.
        Vector3 lms = ColorUtils.ColorBalanceToLMSCoeffs(temperature, tint);
        return new Vector4(lms.x, lms.y, lms.z, 0f);
    }

    private Vector4 Untone()
    {
        bool neutralTonemapped = false;
        float contrast = 0f;
        float saturation = 0f;
        foreach (Volume volume in SceneVolumes())
        {
            if (volume.sharedProfile.TryGet(out Tonemapping tonemapping) && tonemapping.active)
            {
                // Any one active neutral tonemapper across the volumes sets the flag.
                neutralTonemapped |= tonemapping.mode.value == TonemappingMode.Neutral;
            }

            if (volume.sharedProfile.TryGet(out ColorAdjustments color) && color.active)
            {
                contrast += color.contrast.overrideState ? color.contrast.value : 0f;
                saturation += color.saturation.overrideState ? color.saturation.value : 0f;
            }
        }

        // Contrast and saturation are percentages: a summed contrast of 20 gives a factor of 1.2,
        // and -50 saturation gives 0.5.
        return !neutralTonemapped && contrast == 0f && saturation == 0f
            ? Vector4.zero
            : new Vector4(neutralTonemapped ? 1f : 0f, 1f + contrast / 100f, 1f + saturation / 100f, 1f);
    }

    private IEnumerable<Volume> SceneVolumes()
    {
        foreach (Volume volume in FindObjectsByType<Volume>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Only volumes in this component's own scene are read, so other loaded scenes do not
            // affect the untone. Only enabled global volumes with a profile affect the whole
            // scene's colour, and the table's own grade and bloom volumes are skipped so the mats
            // undo only the rest of the scene's grading.
            if (volume.gameObject.scene == gameObject.scene && volume != gradeVolume
                && volume != bloomVolume && volume.isGlobal && volume.enabled
                && volume.sharedProfile != null)
            {
                yield return volume;
            }
        }
    }

    /// <summary>Flashes the table: the sun is drawn toward the colour and brightened,
    /// and the mats take the colour through the flash global.</summary>
    /// <param name="matFlash">How strongly the mats take the flash; 0 leaves them
    /// unflashed.</param>
    public void Flash(Color colour, float amount, float lightBoost, float matFlash)
    {
        // Without an applied look there is no base light to flash from.
        if (look == null)
        {
            return;
        }

        // Negative amounts count as no flash.
        amount = Mathf.Max(amount, 0f);

        if (sun != null)
        {
            // The colour pull saturates at an amount of 1, while the brightness keeps rising:
            // amount 2 with boost 0.5 adds 1 to the intensity.
            sun.color = Color.Lerp(look.LightColour, colour, Mathf.Clamp01(amount));
            sun.intensity = look.LightIntensity + amount * lightBoost;
        }

        // With amount 0 or matFlash 0 the flash global is zero.
        Shader.SetGlobalVector(FlashId, colour * (amount * matFlash));
    }

    // On a phone, while playing, the table holds the reduced detail for as long
    // as it is enabled.
    private void OnEnable()
    {
        if (Application.isPlaying && DuelScreen.OnAPhone(Application.platform))
        {
            // Held only while playing on a phone, so edit mode and other platforms keep full
            // detail.
            TableDetail.Hold(this, true);
            reducing = true;
        }

        // Re-applies the stored look so enabling restores the globals OnDisable zeroed; a null
        // look does nothing.
        Apply(look);

        if (bloomVolume != null)
        {
            // Re-checked on each enable, so a quality change takes effect on the next enable.
            bloomVolume.enabled =
                QualitySettings.GetQualityLevel() >= LowestQualityWithBloom;
        }
    }

    private void Start()
    {
        // Read again once every object has woken, since volumes enabled after this component's
        // OnEnable were not yet seen.
        HandUntone();
    }

    private void OnDisable()
    {
        if (reducing)
        {
            TableDetail.Hold(this, false);
            reducing = false;
        }

        // Zeroing every global leaves the mats' shaders unlit and unflashed when no table is
        // active.
        Shader.SetGlobalVector(MatLightId, Vector4.zero);
        Shader.SetGlobalVector(MatToneId, Vector4.zero);
        Shader.SetGlobalVector(MatEdgeId, Vector4.zero);
        Shader.SetGlobalVector(MatRimId, Vector4.zero);
        Shader.SetGlobalVector(FlashId, Vector4.zero);
        Shader.SetGlobalVector(MatUntoneId, Vector4.zero);
        Shader.SetGlobalVector(MatUnbalanceId, Vector4.zero);
    }
}
