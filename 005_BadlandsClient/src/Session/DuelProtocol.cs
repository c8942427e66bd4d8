/*
 * Sends session calls to the engine and turns its JSON answers into this library's results. Each
 * public method builds a SessionCall, and the untyped Ask wraps it in a SessionRequest stamped
 * with ProtocolVersion, encodes it, passes it through the channel and decodes the reply. Most
 * calls use the typed Ask, which throws unless the reply is the one expected arm. The two event
 * calls and Submit switch over several arms instead, so a refusal comes back as a value rather
 * than an exception. The only state is the channel, and each call is one request string out and
 * one answer string back.
 */
using System;

using Badlands.Client.Wire;


namespace Badlands.Client.Session;


/// <summary>
/// Calls against the engine's embedding boundary and decodes what comes back into this library's own words.
/// </summary>
/// <remarks>
/// <para>
/// An answer from the boundary itself, rather than from the session, is turned into a
/// <see cref="BadlandsBoundaryException"/>; an answer that is not one of the arms the call has is turned into a
/// <see cref="BadlandsProtocolException"/>.
/// </para>
/// <para>
/// Status that can be fetched travels alone, so <see cref="ToAct"/> and <see cref="Clock"/> are single
/// calls.
/// </para>
/// </remarks>
internal sealed class DuelProtocol
{
    /// <summary>
    /// Stamped on every SessionRequest in Ask and again on the ProtocolRequest inside Submit, so
    /// both layers carry the same version.
    /// </summary>
    private const int ProtocolVersion = 19;

    private readonly IDuelChannel channel;

    internal DuelProtocol(IDuelChannel channel)
    {
        this.channel = channel;
    }

    internal Acting ToAct()
    {
        // Revision, player to act and result are copied from this one answer, so the Acting the
        // caller gets describes a single revision.
        SessionResponse.Acting answer = Ask<SessionResponse.Acting>(new SessionCall.ToAct());

        return new Acting
        {
            Revision = answer.Revision,
            ToAct = answer.ToAct,
            Result = answer.Result
        };
    }

    internal DuelClock Clock() => Ask<SessionResponse.Clocked>(new SessionCall.Clock()).Clock;

    internal PlayerView View(PlayerId viewer) =>
        Ask<SessionResponse.Viewed>(new SessionCall.View { Player = viewer }).View;

    internal ControllerReveal Revealed(PlayerId viewer) =>
        Ask<SessionResponse.Shown>(new SessionCall.Revealed { Player = viewer }).Reveal;

    internal SpectatorView Spectate(PlayerId seat) =>
        Ask<SessionResponse.Spectated>(new SessionCall.Spectate { Player = seat }).View;

    internal ActionOffer Actions(PlayerId player)
    {
        SessionResponse.Offered answer = Ask<SessionResponse.Offered>(new SessionCall.Actions { Player = player });

        // The offer records the revision the actions were listed at and the player they were asked
        // for, neither of which the caller has to track separately.
        return new ActionOffer(answer.Revision, player, answer.Actions);
    }

    internal Recount EventsSince(int revision, PlayerId viewer) =>
        Recounted(Ask(new SessionCall.EventsSince { Player = viewer, Revision = revision }), nameof(EventsSince));

    internal Recount SpectatorEventsSince(int revision) =>
        Recounted(Ask(new SessionCall.SpectatorEventsSince { Revision = revision }), nameof(SpectatorEventsSince));

    /// <summary>
    /// Shared by both event calls, with the calling method's name passed only for the error
    /// message; Refused becomes a Recount value, while any other arm, Unreadable included, throws.
    /// </summary>
    private static Recount Recounted(SessionResponse answered, string asked) => answered switch
    {
        SessionResponse.Recounted recounted => new Recount.Since
        {
            Revision = recounted.Revision,
            Events = recounted.Events
        },

        SessionResponse.Refused refused => new Recount.Refused { Rule = refused.Rule, Detail = refused.Detail },

        var other => throw Unexpected(other, asked)
    };

    /// <summary>
    /// Sends the submission's action and answers at the revision it names, and decodes what the engine made
    /// of it.
    /// </summary>
    internal Submitted Submit(Submission submission)
    {
        // The submission's revision travels inside the request, so the engine weighs the action
        // against the place the submission names rather than its own current one.
        ProtocolRequest request = new ProtocolRequest
        {
            Version = ProtocolVersion,
            Revision = submission.Revision,
            Player = submission.Player,
            Action = submission.Action,
            Answers = submission.Answers
        };

        SessionResponse answered = Ask(new SessionCall.Submit { Request = request });

        // In the Asks arm, the QuestionOffer is built with the submission that prompted it,
        // alongside the question and the new revision.
        return answered switch
        {
            SessionResponse.Asked asked => new Submitted.Asks
            {
                Revision = asked.Revision,
                Question = new QuestionOffer(asked.Revision, asked.Question, submission)
            },

            SessionResponse.Accepted accepted => new Submitted.Accepted { Revision = accepted.Revision },

            SessionResponse.Refused refused => new Submitted.Refused
            {
                Revision = refused.Revision,
                Rule = refused.Rule,
                Detail = refused.Detail
            },

            SessionResponse.Illegal illegal => new Submitted.Illegal
            {
                Revision = illegal.Revision,
                Rule = illegal.Rule,
                Detail = illegal.Detail
            },

            var other => throw Unexpected(other, nameof(Submit))
        };
    }

    private TAnswer Ask<TAnswer>(SessionCall call) where TAnswer : SessionResponse
    {
        SessionResponse answered = Ask(call);

        // The cast yields null for any other arm, and the expected type's name, for example
        // "Acting", goes into the protocol exception.
        return answered as TAnswer ?? throw Unexpected(answered, typeof(TAnswer).Name);
    }

    private SessionResponse Ask(SessionCall call)
    {
        string request = ProtocolJson.Encode(new SessionRequest { Version = ProtocolVersion, Call = call });

        string answered = channel.Exchange(request);

        // The discriminator is read before a full decode because boundary answers are a different
        // type and would not decode as a SessionResponse.
        string discriminator = ProtocolJson.DiscriminatorOf(answered);

        // A DuelOpened answer is thrown here as well, because a session call expects only the
        // session's own vocabulary.
        if (discriminator is "DuelOpened" or "BoundaryFailure")
        {
            throw BoundaryFailure(ProtocolJson.Decode<BoundaryAnswer>(answered));
        }

        return ProtocolJson.Decode<SessionResponse>(answered);
    }

    /// <summary>
    /// Failed carries the boundary's own detail into the message, and any other arm, such as
    /// DuelOpened, is reported by its type name.
    /// </summary>
    internal static BadlandsBoundaryException BoundaryFailure(BoundaryAnswer answer) => answer switch
    {
        BoundaryAnswer.Failed failed => new BadlandsBoundaryException(
            "the engine's embedding boundary could not do what was asked: " + failed.Detail),

        var other => new BadlandsBoundaryException(
            "the engine's embedding boundary answered " + other.GetType().Name +
            " where the session's own vocabulary was expected")
    };

    /// <summary>
    /// Unreadable means the engine could not parse the request at all; any other arm is a
    /// disagreement between this client and the engine about which answers a call can have.
    /// </summary>
    private static BadlandsProtocolException Unexpected(SessionResponse answered, string call) => answered switch
    {
        SessionResponse.Unreadable unreadable => new BadlandsProtocolException(
            "the engine could not read this client's " + call + " request: " + unreadable.Detail),

        var other => new BadlandsProtocolException(
            "the engine answered " + other.GetType().Name + " to a " + call +
            " call, which is not one of the arms that call has. This client and the engine disagree about the " +
            "surface")
    };
}
