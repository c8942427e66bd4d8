using System;
using System.Collections.Generic;

namespace Badlands.Client.Wire;

/// <summary>
/// <para>
/// Reads a card's printed rules text and hands a client the moving parts
/// rather than the string.
/// </para>
/// <para>
/// Lines before the first trigger tag are the card's requirements; each tag
/// such as <c>&lt;TRIGGERNAME&gt;</c> opens an effect block that collects the
/// lines up to the next tag.
/// </para>
/// </summary>
public static class RulesMarkup
{
    public static PrintedText Parse(string rulesText)
    {
        if (rulesText == null) throw new ArgumentNullException(nameof(rulesText));

        var requirements = new List<string>();
        var effects = new List<PrintedEffect>();
        var all = new List<string>();
        List<string>? current = null;

        // Splitting on '\n' and trimming '\r' after reads both LF and CRLF text the same way;
        // empty input yields one empty line, which is then dropped.
        foreach (var raw in rulesText.Split('\n'))
        {
            var line = raw.Trim('\r').Trim();

            // Only a tag at the start of a trimmed line counts; the first match in table order
            // wins.
            var tag = TagAt(line);
            if (tag >= 0)
            {
                // A tag always opens a block, even one with no lines, so a bare tag still counts
                // for EffectOf.
                current = new List<string>();
                effects.Add(new PrintedEffect(Tags[tag].Item2, current));
                // Text after the tag on the same line stays in the new block, so "<TAG> Deal 2"
                // puts "Deal 2" first in that block.
                line = line.Substring(Tags[tag].Item1.Length).Trim();
            }

            if (line.Length == 0) continue;

            all.Add(line);
            // Once the first tag is seen, no later line can return to the requirements.
            if (current == null) requirements.Add(line);
            else current.Add(line);
        }

        return new PrintedText(requirements, effects, all);
    }

    static int TagAt(string line)
    {
        for (var i = 0; i < Tags.Length; i++)
            if (line.StartsWith(Tags[i].Item1, StringComparison.Ordinal)) return i;
        return -1;
    }

    // Derived from the enum so every trigger gets its markup tag.
    static (string, Trigger)[] TagTable()
    {
        // Tag text comes from each trigger's C# name, so renaming a Trigger member changes the
        // markup cards must carry.
        var all = (Trigger[])Enum.GetValues(typeof(Trigger));
        var table = new (string, Trigger)[all.Length];
        for (var i = 0; i < all.Length; i++)
            table[i] = ("<" + all[i].ToString().ToUpperInvariant() + ">", all[i]);
        return table;
    }

    /// <summary>
    /// Built once per type load, after the enum is fixed.
    /// </summary>
    static readonly (string, Trigger)[] Tags = TagTable();
}

/// <summary>
/// A card's printed rules, pre-parted:
/// <see cref="Requirements"/> is the text before any trigger tag.
/// <see cref="Effects"/> is one entry per trigger tag the card has, in
/// printed order.
/// </summary>
public sealed class PrintedText
{
    internal PrintedText(IReadOnlyList<string> requirements,
                         IReadOnlyList<PrintedEffect> effects,
                         IReadOnlyList<string> lines)
    {
        Requirements = requirements;
        Effects = effects;
        Lines = lines;
    }

    /// <summary>
    /// The lines printed before the first trigger tag.
    /// </summary>
    public IReadOnlyList<string> Requirements { get; }

    public IReadOnlyList<PrintedEffect> Effects { get; }

    /// <summary>
    /// Every non-empty line, unstructured, for a caller that wants the whole
    /// text without the parts.
    /// </summary>
    public IReadOnlyList<string> Lines { get; }

    /// <summary>
    /// The effect block owned by <paramref name="trigger"/> — null when the
    /// card carries none, or more than one.
    /// </summary>
    public PrintedEffect EffectOf(Trigger trigger)
    {
        PrintedEffect? found = null;
        foreach (var effect in Effects)
        {
            if (effect.Trigger != trigger) continue;
            // A second block on the same trigger makes the lookup ambiguous, so the result is null
            // rather than the first block.
            if (found != null) return null; // two blocks on one trigger: not parseable into exclusive branches
            found = effect;
        }
        return found;
    }
}

/// <summary>
/// One trigger's effect block, in the order the card prints it. Everything
/// between markup lines is one block.
/// </summary>
public sealed class PrintedEffect
{
    internal PrintedEffect(Trigger trigger, IReadOnlyList<string> lines)
    {
        Trigger = trigger;
        Lines = lines;
    }

    public Trigger Trigger { get; }
    public IReadOnlyList<string> Lines { get; }
}
