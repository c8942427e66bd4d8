using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation;

/// <summary>
/// How the duel table is lit and graded, as a selectable asset: the light over
/// the table, the three ambient colours, the mats' light, key and toning, the rim
/// of light where the mats meet the arena, and the colour grade.
/// <see cref="TableLighting"/> applies it.
/// </summary>
[CreateAssetMenu(menuName = "Badlands/Table Look", fileName = "TableLook")]
public sealed class TableLook : ScriptableObject
{
    [Header("Light over the table")]
    [SerializeField] private Color lightColour = Color.white;
    /// <summary>
    /// Kept non-negative in the inspector; a flash adds to it.
    /// </summary>
    [SerializeField, Min(0f)] private float lightIntensity = 1f;

    [Header("Ambient, from the backdrop's sky")]
    [SerializeField, ColorUsage(false, true)] private Color ambientSky =
        new Color(0.21f, 0.23f, 0.26f);
    [SerializeField, ColorUsage(false, true)] private Color ambientEquator =
        new Color(0.11f, 0.12f, 0.13f);
    [SerializeField, ColorUsage(false, true)] private Color ambientGround =
        new Color(0.05f, 0.04f, 0.04f);

    [Header("The mats")]
    [SerializeField] private Color matLight = Color.white;

    [Header("The mats' brightness, drawn toward the scene's")]
    [SerializeField, Range(0.02f, 1f)] private float matKey = 0.25f;

    [Header("The rim of light where the mats meet the arena")]
    [SerializeField, Range(0f, 0.2f)] private float rimWidth = 0.012f;
    /// <summary>
    /// Idle and choosing brightness go to the shader in the rim global beside the width.
    /// </summary>
    [SerializeField, Range(0f, 4f)] private float rimIdle = 0.3f;
    [SerializeField, Range(0f, 6f)] private float rimChoosing = 1.5f;
    [SerializeField] private Color rimNear = new Color(0.2f, 0.5f, 1f);
    [SerializeField] private Color rimFar = new Color(1f, 0.18f, 0.12f);
    // How strongly the mats take their light, and how far their tones are lifted.
    [SerializeField, Range(0f, 1f)] private float matLightStrength;
    [SerializeField, Range(0f, 1f)] private float matToning;

    [Header("Colour grade")]
    [SerializeField] private VolumeProfile grade;

    /// <summary>The light over the table.</summary>
    public Color LightColour { get => lightColour; set => lightColour = value; }

    /// <summary>The light's intensity.</summary>
    public float LightIntensity { get => lightIntensity; set => lightIntensity = value; }

    /// <summary>The ambient colour of the faces that look up.</summary>
    public Color AmbientSky { get => ambientSky; set => ambientSky = value; }

    /// <summary>The ambient colour of the faces that look sideways.</summary>
    public Color AmbientEquator { get => ambientEquator; set => ambientEquator = value; }

    /// <summary>The ambient colour of the faces that look down.</summary>
    public Color AmbientGround { get => ambientGround; set => ambientGround = value; }

    /// <summary>The colour each mat lays on its emission.</summary>
    public Color MatLight { get => matLight; set => matLight = value; }

    /// <summary>How much of that colour a mat lays on; 0 lays none.</summary>
    public float MatLightStrength
    {
        get => matLightStrength;
        set => matLightStrength = value;
    }

    /// <summary>The brightness the mats are drawn toward: 1 leaves the authored
    /// pixels untouched, lower draws them toward a darker grey.</summary>
    public float MatKey { get => matKey; set => matKey = value; }

    /// <summary>How far the mats' tones are lifted toward the key: 0 leaves the
    /// authored pixels untouched.</summary>
    public float MatToning { get => matToning; set => matToning = value; }

    /// <summary>How wide the rim of light is where the mats meet the arena; 0 draws
    /// none.</summary>
    public float RimWidth { get => rimWidth; set => rimWidth = value; }

    /// <summary>How bright the rim of light is at rest.</summary>
    public float RimIdle { get => rimIdle; set => rimIdle = value; }

    /// <summary>How bright the rim of light is while choosing.</summary>
    public float RimChoosing { get => rimChoosing; set => rimChoosing = value; }

    /// <summary>The rim of light's colour at the near edge.</summary>
    public Color RimNear { get => rimNear; set => rimNear = value; }

    /// <summary>The rim of light's colour at the far edge.</summary>
    public Color RimFar { get => rimFar; set => rimFar = value; }

    /// <summary>The volume profile carrying the colour grade; null turns the grade
    /// volume off.</summary>
    public VolumeProfile Grade { get => grade; set => grade = value; }
}
