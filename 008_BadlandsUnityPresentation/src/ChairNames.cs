using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Custom names for the two chairs at the table, one per chair.
    /// </summary>
    /// <remarks>
    /// A blank entry leaves a chair with no custom name, so the table falls
    /// back on its own names for it.
    /// </remarks>
    [AddComponentMenu("Badlands/Chair Names")]
    public sealed class ChairNames : MonoBehaviour
    {
        // Referenced by: Name. The name each chair has been told to go by at
        // run time.
        string writtenOne;
        string writtenTwo;

        /// <summary>Player 1's typed name, "" where none is typed.</summary>
        [SerializeField] string playerOne = string.Empty;

        /// <summary>Player 2's typed name, "" where none is typed.</summary>
        [SerializeField] string playerTwo = string.Empty;

        /// <summary>
        /// The name a chair goes by: the written name first, then the typed
        /// one, then nothing.
        /// </summary>
        public string Name(PlayerId chair)
        {
            // A written name wins over the one typed in the inspector.
            string written = chair == PlayerId.One ? writtenOne : writtenTwo;
            if (!string.IsNullOrEmpty(written)) return written;
            string typed = chair == PlayerId.One ? playerOne : playerTwo;
            // An empty typed name becomes null, so callers test one value for "no name".
            return string.IsNullOrEmpty(typed) ? null : typed;
        }

        /// <summary>
        /// Records what a chair has been told to call itself: an
        /// empty name tells nothing and is ignored.
        /// </summary>
        public void Write(PlayerId chair, string account)
        {
            // An empty name never clears an earlier one; a written name, once set, can only be
            // replaced.
            if (string.IsNullOrEmpty(account)) return;
            // Any chair other than One writes the second name.
            if (chair == PlayerId.One) writtenOne = account;
            else writtenTwo = account;
        }
    }
}
