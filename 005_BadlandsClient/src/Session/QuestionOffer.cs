using System;
using System.Collections.Generic;
using System.Linq;
using Badlands.Client.Wire;

namespace Badlands.Client.Session;

/// <summary>
/// One thing the engine will answer, and the only form an answer may take. Handed over with the question it
/// describes: an answer is one of its options or, for the payment and the refund, a chosen set of them, and the
/// values themselves are the engine's to read, so a front end renders what it names rather than what it was
/// constructed to carry.
/// </summary>
public sealed class OfferedAnswer {
  internal OfferedAnswer(QuestionOffer offer, int ordinal, OfferedOption option) {
    Offer = offer;
    Ordinal = ordinal;
    Option = option;
  }

  public OfferedOption Option { get; }
  public QuestionOffer Offer { get; }
  internal int Ordinal { get; }
}

/// <summary>
/// A question whose options are drawn from the offer that asked it, not from a list the client made up. Answering
/// hands back a <see cref="Submission"/>, so the only way to produce not-legal-here is to fetch a stale offer, and
/// that is refused at the boundary, where it can be re-fetched and answered again.
/// </summary>
public sealed class QuestionOffer {
  /// <summary>
  /// The submission that led to this question; every answer extends it rather than starting afresh,
  /// keeping revision, player and action.
  /// </summary>
  private readonly Submission asked;

  internal QuestionOffer(int revision, OfferedQuestion question, Submission asked) {
    this.asked = asked;
    Revision = revision;
    Question = question;
    var kept = new List<OfferedAnswer>();
    // As with actions, Options[i] carries ordinal i, the index the engine reads the answer
    // against.
    kept.AddRange(question.Options.Select((option, ordinal) => new OfferedAnswer(this, ordinal, option)));
    Options = [.. kept];
  }

  public int Revision { get; }
  public OfferedQuestion Question { get; }
  public IReadOnlyList<OfferedAnswer> Options { get; }

  /// <summary>
  /// One of this question's options, taken as the whole answer: it picks out exactly one ordinal. An option from
  /// another question is refused.
  /// </summary>
  public Submission Answer(OfferedAnswer answer) {
    if (answer is null) throw new ArgumentNullException(nameof(answer));
    // Reference identity, not equality: two questions may offer equal options, but only this
    // question's ordinals index this list.
    if (!ReferenceEquals(answer.Offer, this))
      throw new ArgumentException(
        "an answer is one of the options this very question offered. This one came from another question, "
        + "so the ordinal it carries indexes a list the engine is not about to recompute",
        nameof(answer));
    // Appends one list holding a single ordinal, so a single answer and a one-item set travel in
    // the same shape.
    return asked.With([answer.Ordinal]);
  }

  /// <summary>
  /// Whether this question is answered over several ordinals: a Reserve payment and a refund.
  /// </summary>
  public bool TakesSeveral =>
    Question.Asks is Asking.ResourcePayment or Asking.RefundedCard;

  /// <summary>
  /// A chosen set of this question's options, taken as its whole answer: the payment a card needs from among
  /// the tapped Reserve, or the cards put aside for a refund. The empty set, and any option from another question,
  /// are refused here rather than handed over.
  /// </summary>
  public Submission AnswerAll(IReadOnlyList<OfferedAnswer> picks) {
    if (picks is null) throw new ArgumentNullException(nameof(picks));
    if (!TakesSeveral)
      throw new ArgumentException(
        $"only a Reserve payment or a refund takes several answers, and this question asks {Question.Asks}",
        nameof(picks));
    // A null entry fails the reference check through the null-conditional, so it is refused with
    // the rest rather than throwing later. Duplicates are not checked here.
    if (picks.Count == 0 || picks.Any(pick => !ReferenceEquals(pick?.Offer, this)))
      throw new ArgumentException(
        "a set names one or more of the options this very question offered", nameof(picks));
    // Ordinals go in the order picked, not sorted.
    return asked.With([.. picks.Select(pick => pick.Ordinal)]);
  }
}
