using System.Diagnostics;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Player {
    // One channel's reader of the coin toss: each pass it reads the toss -- or, once this side has chosen a face,
    // calls the coin with it -- until the toss has a call. A refusal other than the one that only means "not yet",
    // or an answer that cannot be read, ends the reading.
    internal sealed class TossWatch {

        readonly object guard = new object();

        // The last answer the server gave, when it arrived, and whether it has not been taken yet.
        ServerResponse.Tossed said;
        long saidAt;
        bool fresh;

        // The face this side chose and has not yet sent.
        CoinFace? calling;

        bool over;

        // Whether the toss has a call, or the reading has ended.
        internal bool Over { get { lock (guard) return over; } }

        // Whether the toss is still open.
        internal bool Holding { get { lock (guard) return !over; } }

        // Who the last answer says is calling.
        internal PlayerId? Caller {
            get {
                lock (guard) return said?.Caller;
            }
        }

        // Stores this side's face while the toss is open; the next pass sends it.
        internal void Call(CoinFace face) {
            lock (guard) {
                // The first face stands: a later call while one is pending, or after the toss is
                // over, is ignored.
                if (calling == null && !over) calling = face;
            }
        }

        // The one asking a pass owes the toss.
        internal void Ask(ServerLink link) {
            CoinFace? say;
            lock (guard) {
                if (over)
                    return;
                say = calling;
            }
            ServerResponse.Tossed answer;
            try {
                // With a face pending the pass sends the call; otherwise it only reads the toss.
                answer = say.HasValue ? link.CallCoin(say.Value) : link.Toss();
            } catch (ServerRefusedException refused) when (refused.Rule == ServerRule.NotYourTurn) {
                // Not this side's turn only means "not yet": the pending face is kept and the next
                // pass tries again.
                return;
            } catch (ServerRefusedException) {
                Ended();
                return;
            } catch (ServerProtocolException) {
                Ended();
                return;
            }
            lock (guard) {
                said = answer;
                saidAt = Stopwatch.GetTimestamp();
                fresh = true;
                // Cleared only once the server answered, so a "not yet" refusal leaves it to send
                // again.
                if (say.HasValue)
                    calling = null;
                // Over as soon as an answer carries a call; later passes read nothing more.
                over = answer.Call != null;
            }
        }

        // The toss the last answer said, to present once; `at` is when it arrived on the presenter's clock.
        internal CoinToss Taken(out double at) {
            lock (guard) {
                // The answer's age in seconds, taken off the presenter's now; for example an
                // answer 250 ms old gives `at` = Now - 0.25. `at` is set even when nothing is
                // returned.
                var aged = (double)(Stopwatch.GetTimestamp() - saidAt) / Stopwatch.Frequency;
                at = DuelPresenter.Now - aged;
                // Each answer is returned once; a second call before another answer returns null.
                if (!fresh || said == null)
                    return null;
                fresh = false;
                // The wire's milliseconds, scaled to seconds; absent where the server did not say.
                return new CoinToss(said.Caller, said.Chooser, said.Call,
                    said.MillisToCall.HasValue ? said.MillisToCall.Value / 1000.0 : (double?)null,
                    said.MillisSinceCall.HasValue ? said.MillisSinceCall.Value / 1000.0 : (double?)null);
            }
        }

        void Ended() {
            lock (guard) {
                over = true;
                calling = null;
            }
        }
    }
}
