using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Badlands.WebClient;

namespace Badlands.Unity.Menus;

/// <summary>
/// The Home screen's live match panel, as data: ask the server what is being played right now, say what came back,
/// and know when to ask again. The widget that draws it lives in code rather than on the screen, and asking a
/// server and repeating the question are not the work of anything that draws.
///
/// This is watching, and so it is for the player who is playing and wants to watch, which is all the service means
/// by it. Everyone entitled to use the running service may watch anyone's match, so that is who this service serves,
/// and the panel cannot narrow it further because the service does not.
/// </summary>
public sealed class LiveMatchFeed
{
    readonly Func<AccountLink?> account;

    public LiveMatchFeed(Func<AccountLink?> account)
    {
        this.account = account ?? throw new ArgumentNullException(nameof(account));
    }

    /// <summary>
    /// How a pause is made, taken as a seam for the same reason the account is: the loop's whole point is to wait,
    /// and deciding that it works should not take a minute and a clock. Production waits in real time.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Wait { get; set; } = (how, cancellationToken) => Task.Delay(how, cancellationToken);

    /// <summary>
    /// One shared empty list, so Forget and a feed that never heard back hand out the same
    /// instance.
    /// </summary>
    static readonly IReadOnlyList<LiveMatchView> Nothing = Array.Empty<LiveMatchView>();

    /// <summary>What the last answer listed, and an empty list until there has been one.</summary>
    public IReadOnlyList<LiveMatchView> Matches { get; private set; } = Nothing;

    /// <summary>When the server says what is listed, and null until it has said something.</summary>
    public DateTimeOffset? AsOf { get; private set; }

    /// <summary>How long till the next question, as the last answer said, and null until it has said anything.</summary>
    public TimeSpan? PollAfter { get; private set; }

    /// <summary>Why the last question went unanswered, or null if the last one was answered.</summary>
    public Exception? Failure { get; private set; }

    /// <summary>How many times this client has asked and heard back, which is how a test sees the loop go round.</summary>
    public int Answers { get; private set; }

    /// <summary>
    /// Ask once and remember the answer. Returns how long the server asked us to wait before asking again.
    ///
    /// One failed question is remembered here and answered with the client's own interval, because the loop that
    /// draws this needs to be able to ask its next question no matter what happened to the last one, and a dead
    /// server is not a reason for it to stop. It also means Failure is one family rather than several, which is how
    /// the panel tells "cannot be reached" apart from "said something it could not read".
    /// </summary>
    public async Task<TimeSpan> ReadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            LiveMatchesView answer = await Link().MatchesAsync(cancellationToken);
            // Counted before the fields change, and on failure too, so Answers is the number of
            // completed questions whether or not they were answered.
            Answers++;
            Matches = answer.Matches;
            AsOf = answer.AsOf;
            PollAfter = answer.PollAfter;
            Failure = null;
            return answer.PollAfter;
        }
        catch (OperationCanceledException)
        {
            // The screen asking us to stop is PollAsync's business, and not a question that went unanswered.
            throw;
        }
        catch (Exception failure)
        {
            // Everything the link raises, including the things a server answered that a future version's did not:
            // one is not a reason to stop asking, and the remembered flavour is what says which it was.
            Answers++;
            Failure = failure;
            // The client's own interval in milliseconds, used only when no answer came back to
            // name one; PollAfter keeps the last good answer's value.
            return TimeSpan.FromMilliseconds(10000);
        }
    }

    /// <summary>
    /// Ask, and keep asking, every time the server says where to ask next, until the screen lets go of it.
    ///
    /// The pause happens at the bottom rather than the top: the first look is still on screen from opening it, and
    /// asking again straight away would answer nothing. A test that needs "tries again after no more than so long"
    /// watches Answers, and trusts the wait rather than timing it.
    /// </summary>
    public async Task PollAsync(Action answered, TimeSpan? within = null, CancellationToken cancellationToken = default)
    {
        // Counts only waits already taken, so the first answer is never cut short: with within at
        // 25s and 10s intervals, reads happen at 0, 10 and 20s, and the loop stops once 25 - 20 =
        // 5 is no more than the next 10.
        TimeSpan spent = TimeSpan.Zero;
        while (true)
        {
            TimeSpan next = await ReadAsync(cancellationToken);
            answered?.Invoke();

            // A test needs to stop somewhere, and an emulator has nobody to stop the loop. Production leaves this
            // null and asks until it is cancelled, because a match list that stopped asking because a limit was met
            // on a screen that is still showing it would be a bug to discover in production. Cancellation alone is
            // what ends a test, and a test that counts questions can leave the door open on purpose.
            if (within != null && within.Value - spent <= next)
            {
                return;
            }

            // Cancellation thrown from the wait ends the loop the same way as one thrown by
            // ReadAsync, since neither is caught here.
            await Wait(next, cancellationToken);
            spent += next;
        }
    }

    /// <summary>Tell the panel nobody is asking any more, by wiping what the last answer said and the count of answers.</summary>
    public void Forget()
    {
        Matches = Nothing;
        AsOf = null;
        PollAfter = null;
        Failure = null;
        // Answers goes back to zero, so a test watching it after Forget sees only the questions
        // asked since.
        Answers = 0;
    }

    AccountLink Link()
    {
        // Asked again on every read, so a sign-in or sign-out between polls changes the credential
        // without rebuilding the feed.
        AccountLink? link = account();
        if (link == null)
        {
            throw new InvalidOperationException(
                "nobody is signed in, so there is no credential for the live match list. GET /v1/matches names no account and still takes one, because watching is something the service offers its own players");
        }

        return link;
    }
}
