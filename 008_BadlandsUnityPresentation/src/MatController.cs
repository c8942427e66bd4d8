using UnityEngine;
using UnityEngine.InputSystem;

namespace Badlands.Unity.Presentation
{
    [RequireComponent(typeof(Renderer))]
    public class MatController : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are looked up once per type, not on every set.
        /// </summary>
        private static readonly int PulseDataID = Shader.PropertyToID("_PulseData");
        private static readonly int PulseCountID = Shader.PropertyToID("_PulseCount");
        private static readonly int VertAmountID = Shader.PropertyToID("_VertAmount");
        private static readonly int TableSideID = Shader.PropertyToID("_TableSide");

        // A material may ask for its tap reaction to last longer than the ring.
        public const string TapLastsProperty = "_TapLasts";
        private static readonly int TapLastsID = Shader.PropertyToID(TapLastsProperty);

        // Globals telling every shader how far each side is into choosing.
        public const string NearChoosingProperty = "_BadlandsNearChoosing";
        public const string FarChoosingProperty = "_BadlandsFarChoosing";
        private static readonly int NearChoosingID = Shader.PropertyToID(NearChoosingProperty);
        private static readonly int FarChoosingID = Shader.PropertyToID(FarChoosingProperty);
        /// <summary>
        /// Sets both the size of pulseData and the _PulseCount the shader is given. Unity fixes a
        /// material's vector array length on its first set, so the length must not change between
        /// sets.
        /// </summary>
        private const int MaxPulses = 8;

        [Header("Audio")]
        [SerializeField] private AudioClip pulseClip;
        [SerializeField][Range(0f, 1f)] private float vertTargetOff = 0.0f;

        [Header("Whose mat this is")]
        [SerializeField] private TableSide side;
        [SerializeField] private DuelPresenter board;

        [SerializeField] private float pulseLifetime = 4f;
        private readonly Vector4[] pulseData = new Vector4[MaxPulses];
        private Material mat;
        private Material wearing;
        private int nextSlot;
        private float vertAmount;
        private SoundCue tapSound = SoundCue.MatTap;

        // Renderers shown only while the default playmat is worn.
        [Header("Over the default playmat only")]
        [SerializeField] private Renderer[] overTheDefaultOnly = new Renderer[0];

        [SerializeField] private float minPitch = 0.85f;
        [SerializeField] private float maxPitch = 1.25f;
        [SerializeField][Range(0f, 1f)] private float panStrength = 0.9f;

        [Header("Vertical Falloff (lit while this side is choosing)")]
        [SerializeField][Range(0f, 1f)] private float vertTargetOn = 1f;
        [SerializeField] private float vertRiseSpeed = 4f;
        [SerializeField] private float vertFallSpeed = 2f;

        // Which side of the table this mat belongs to.
        public TableSide Side => side;

        // What is worn now: the last playmat put on, or the renderer's own material.
        public Material Wearing => wearing != null ? wearing : GetComponent<Renderer>().sharedMaterial;

        // Puts a playmat on.
        //
        // isDefault = true shows the renderers kept for the default playmat;
        // false hides them.
        //
        // tap is the sound played when this playmat is tapped.
        public void Wear(Material playmat)
        {
            // With one argument, the playmat counts as the default: the default-only renderers
            // show and the tap sound is MatTap.
            Wear(playmat, true, SoundCue.MatTap);
        }

        public void Wear(Material playmat, bool isDefault, SoundCue tap)
        {
            // A null playmat changes nothing: the sound and the default-only renderers stay as
            // they were.
            if (playmat == null) return;
            tapSound = tap;
            // This runs before PutOn, so the renderers follow isDefault even when the same playmat
            // is worn again.
            foreach (var renderer in overTheDefaultOnly)
                if (renderer != null) renderer.enabled = isDefault;
            PutOn(playmat);
        }

        private void PutOn(Material playmat)
        {
            // Wearing the playmat already on keeps its copy and any pulses on it. A live copy is
            // required, so after OnDestroy the same playmat gets a new copy.
            if (playmat == null || (playmat == wearing && mat != null)) return;
            // The old copy stays on the renderer until the new one is assigned. Only then is it
            // released.
            var old = mat;
            wearing = playmat;

            // The old playmat's state and field go with it.
            state?.Dispose();
            state = null;
            field?.Dispose();
            field = null;
            // Never the asset: it is shared, and a tap on one mat would paint
            // a pulse on all of them.
            mat = new Material(playmat) { name = playmat.name + " (worn)", hideFlags = HideFlags.DontSave };
            // Carries the pulses, the glow and the side over to the new copy before the renderer
            // shows it.
            Prime();
            GetComponent<Renderer>().sharedMaterial = mat;
            // Destroyed last, after nothing refers to it.
            if (old != null) Release(old);
        }

        private void Awake()
        {
            // Starts at the resting level, so a mat never appears already lit.
            vertAmount = vertTargetOff;

            // Until the game wears a playmat, the renderer's own material is worn.
            if (mat == null)
                PutOn(GetComponent<Renderer>().sharedMaterial);
            // Covers a copy made by a Wear that ran before Awake. Priming twice is harmless.
            Prime();
        }

        private MatSoftLayers softLayers;
        private MatState state;
        private MatZones zones;
        private MatField field;

        private void LateUpdate()
        {
            // Each helper is made only when the worn material has its pass, and is kept
            // afterwards.
            if (MatField.Has(mat))
            {
                field = field ?? new MatField();
                field.Draw(mat, transform);
            }
            if (MatState.Keeps(mat))
            {
                state = state ?? new MatState();
                // Under reduced detail the step is given 0.5 instead of 1.
                state.Step(mat, MatSoftLayers.Aspect(transform), Time.time, null,
                    TableDetail.Reduced ? 0.5f : 1f);
                state.Apply(mat);
            }

            // The soft layers are drawn only under reduced detail.
            if (TableDetail.Reduced && mat != null)
            {
                softLayers = softLayers ?? new MatSoftLayers();
                softLayers.Draw(mat, transform);
            }
        }

        private void OnDestroy()
        {
            softLayers?.Dispose();
            softLayers = null;
            state?.Dispose();
            state = null;
            field?.Dispose();
            field = null;
            // Only the copy is destroyed, never the playmat asset it came from.
            if (mat != null) { Release(mat); mat = null; }
        }

        private void Prime()
        {
            if (mat == null)
                return;
            mat.SetVectorArray(PulseDataID, pulseData);
            // The shader is always told all slots. Free ones are marked by w, not by the count.
            mat.SetFloat(PulseCountID, MaxPulses);
            mat.SetFloat(VertAmountID, vertAmount);
            // Far is 1 and Near is 0.
            mat.SetFloat(TableSideID, side == TableSide.Far ? 1f : 0f);
        }

        // OnDestroy does not run in the editor's edit mode, so a copy cannot be
        // Destroy'd there; and a playing copy may never be DestroyImmediate'd.
        private static void Release(Material copy)
        {
            if (Application.isPlaying)
                Destroy(copy);
            else
                DestroyImmediate(copy);
        }

        private void PlayPulseSound(Vector2 screenPos)
        {
            if (pulseClip == null)
                return;
            // -1 is the left of the screen.
            // Dividing by the width keeps the spread the same at any resolution.
            float pan = Mathf.Clamp((screenPos.x / Screen.width - 0.5f) * 2f * panStrength, -1f, 1f);
            // The pitch is picked anew in [minPitch, maxPitch] for each tap.
            Sounds.Play(tapSound, pan, Random.Range(minPitch, maxPitch));
        }

        // Whether this mat's side of the table is waiting on its owner right now.
        // The presenter is found in the scene when none was assigned.
        private bool Choosing()
        {
            // The search is repeated on every call while none is found.
            if (board == null)
                board = FindFirstObjectByType<DuelPresenter>();
            return board != null && board.Choosing(side);
        }

        // How long a tap's pulse stays: the material's own _TapLasts when it
        // has one and it is longer, otherwise pulseLifetime.
        public float TapLasts => mat != null && mat.HasProperty(TapLastsID)
            ? Mathf.Max(pulseLifetime, mat.GetFloat(TapLastsID))
            : pulseLifetime;

        /// <summary>
        /// Each slot holds (u, v, start time, w), where w above 0.5 means the slot is live.
        /// </summary>
        public void Pulse(Vector2 uv)
        {
            // Prefer a free or expired slot; otherwise the next one in turn is
            // overwritten.
            int slot = nextSlot;
            // The search starts at nextSlot, so free slots are also taken in turn. When all 8 are
            // live, nextSlot's own slot is overwritten, which is the oldest when taps came in
            // order.
            for (int i = 0; i < MaxPulses; ++i)
            {
                int candidate = (nextSlot + i) % MaxPulses;
                if (pulseData[candidate].w < 0.5f || Time.time - pulseData[candidate].z > TapLasts)
                {
                    slot = candidate;
                    break;
                }
            }

            pulseData[slot] = new Vector4(uv.x, uv.y, Time.time, 1f);
            // The cursor moves past the slot used, not just by one from where it was.
            nextSlot = (slot + 1) % MaxPulses;
            if (mat != null)
                mat.SetVectorArray(PulseDataID, pulseData);
        }

        private void Update()
        {
            if (mat == null)
            {
                return;
            }

            // While the game waits on this side, vertAmount moves to vertTargetOn; otherwise it
            // moves to vertTargetOff.
            var targetVert = Choosing() ? vertTargetOn : vertTargetOff;
            // Faster to light than to let go: the wait should be seen, and a
            // missed choice should not turn the whole table back at once.
            float speed = targetVert > vertAmount ? vertRiseSpeed : vertFallSpeed;
            // With the defaults, lighting from 0 to 1 takes 0.25 s at 4 per second, and letting go
            // takes 0.5 s at 2 per second.
            var nextVert = Mathf.MoveTowards(vertAmount, targetVert, speed * Time.deltaTime);
            // Once settled, neither the material nor the global is set again.
            if (!Mathf.Approximately(nextVert, vertAmount))
            {
                vertAmount = nextVert;
                mat.SetFloat(VertAmountID, vertAmount);
                // And every card's, through the one global the shader reads. A
                // card knows nothing of a mat.
                Shader.SetGlobalFloat(side == TableSide.Far ? FarChoosingID : NearChoosingID,
                    vertAmount);
            }

            if (MatZones.Reacts(mat))
            {
                zones = zones ?? new MatZones();
                // A null board is passed through, and then every place reads as empty.
                zones.Read(board, side, Time.time);
                zones.Apply(mat);
            }

            bool changed = false;
            for (int pulseIndex = 0; pulseIndex < MaxPulses; ++pulseIndex)
            {
                // Expiry uses the same TapLasts test as Pulse, so a slot freed here is one Pulse
                // would also take.
                if (pulseData[pulseIndex].w > 0.5f && Time.time - pulseData[pulseIndex].z > TapLasts)
                {
                    // Only the live flag is cleared. The old position and time stay but are
                    // ignored.
                    pulseData[pulseIndex].w = 0f;
                    changed = true;
                }
            }

            if (changed)
                mat.SetVectorArray(PulseDataID, pulseData);

            // Taps are ignored while a scene crossing blocks input.
            bool mouseDown = !SceneCrossing.Blocking && Pointer.current != null && Pointer.current.press.wasPressedThisFrame;
            if (mouseDown)
            {
                var ray = Camera.main.ScreenPointToRay(Pointer.current.position.ReadValue());
                // Raycast reports the nearest collider, so anything in front of the mat swallows
                // the tap.
                if (Physics.Raycast(ray, out var hit) && hit.collider.gameObject == gameObject)
                {
                    // The hit texture coordinate is used, which needs a MeshCollider on the mat.
                    Pulse(hit.textureCoord);
                    PlayPulseSound(Pointer.current.position.ReadValue());
                }
            }
        }
    }
}
