using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;

namespace Badlands.Unity.Menus;

/// <summary>One set's cards laid out as a binder: nine pockets to a
/// side, three across and three down, opening spread by spread as the
/// page turns.
/// <para>
/// One binder per set. A set too big for nine pockets is still one
/// binder, and simply pages through <see cref="Sides"/> sides of its
/// own.
/// </para>
/// <para>
/// The SPREAD — two pages side by side — is the unit being turned.
/// <see cref="Faces"/> is the binder's own face order: front cover,
/// inside front, each side, inside back, back cover.
/// </para>
/// </summary>
public sealed class Binder
{
    /// <summary>Pockets on one side — three across, three down.</summary>
    public const int PerPage = 9;

    /// <summary>Pockets across a side.</summary>
    public const int Across = 3;

    private readonly List<BinderFace> faces = new List<BinderFace>();

    private Binder(string set, int at, IReadOnlyList<CatalogueEntry> cards)
    {
        Set = set;
        Index = at;
        Cards = cards;
        // Slots follow card order, then the order of DeckBuilderScreen.Finishes. A card printed in
        // no finish takes no pocket.
        List<BinderSlot> slots = new List<BinderSlot>();
        foreach (CatalogueEntry card in cards)
        {
            foreach (Finish finish in DeckBuilderScreen.Finishes)
            {
                if (Collection.Printed(card, finish))
                {
                    slots.Add(new BinderSlot(card, finish));
                }
            }
        }
        Slots = slots;
        faces.Add(new BinderFace(BinderFaceKind.FrontCover, -1));
        faces.Add(new BinderFace(BinderFaceKind.InsideFront, -1));
        for (int side = 0; side < Sides; side++)
        {
            faces.Add(new BinderFace(BinderFaceKind.Side, side));
        }
        // The blank keeps the face count even, so the back cover always falls on the left of the
        // last spread. For example, 3 sides make 8 faces with the blank, and 7 without it.
        if (Sides % 2 != 0)
        {
            faces.Add(new BinderFace(BinderFaceKind.Blank, -1));
        }
        faces.Add(new BinderFace(BinderFaceKind.InsideBack, -1));
        faces.Add(new BinderFace(BinderFaceKind.BackCover, -1));
    }

    /// <summary>The set this binder's cards share.</summary>
    public string Set { get; }

    /// <summary>Which binder of the shelf this one is.</summary>
    public int Index { get; }

    /// <summary>The cards laid in this binder.</summary>
    public IReadOnlyList<CatalogueEntry> Cards { get; }

    /// <summary>Every (printing, finish) this binder holds, one slot per
    /// finish the printing comes in — its finish is its colour.</summary>
    public IReadOnlyList<BinderSlot> Slots { get; }

    /// <summary>How many sides of nine pockets this binder's slots fill.</summary>
    public int Sides => (Slots.Count + PerPage - 1) / PerPage;

    /// <summary>The binder's faces in reading order — front cover, inside
    /// front, each side, inside back, back cover. A spread is two
    /// neighbours of this list.</summary>
    public IReadOnlyList<BinderFace> Faces => faces;

    /// <summary>How many spreads this binder opens — the covers
    /// stand alone.</summary>
    public int Spreads => faces.Count / 2 + 1;

    /// <summary>The face on the spread's left, or <c>null</c> — the
    /// front cover stands on its own.</summary>
    public BinderFace? Left(int spread)
    {
        // Spread 0 gives index -1, so the front cover stands alone on the right. For 8 faces,
        // spread 4 opens faces 7 and 8, and face 8 is out of range, so the back cover stands
        // alone.
        int at = 2 * spread - 1;
        return at < 0 || at >= faces.Count ? null : (BinderFace?)faces[at];
    }

    /// <summary>The face on the spread's right, or <c>null</c> — the
    /// back cover stands on its own.</summary>
    public BinderFace? Right(int spread)
    {
        int at = 2 * spread;
        return at < 0 || at >= faces.Count ? null : (BinderFace?)faces[at];
    }

    /// <summary>The slot in one pocket, or <c>null</c> past the last
    /// slot.</summary>
    public BinderSlot At(int side, int pocket)
    {
        int index = side * PerPage + pocket;
        // The pocket is bounds-checked on its own, so pocket 9 never spills onto the next side.
        return side < 0 || pocket < 0 || pocket >= PerPage || index >= Slots.Count
            ? null
            : Slots[index];
    }

    /// <summary>How many of this binder's printing-finishes the account
    /// holds. <paramref name="holds"/> speaks the app's holds rule.</summary>
    public int Held(Func<CatalogueEntry, Finish, bool> holds)
    {
        int held = 0;
        foreach (BinderSlot slot in Slots)
        {
            // Each slot counts at most once, so the result never exceeds Slots.Count.
            held += holds(slot.Card, slot.Finish) ? 1 : 0;
        }
        return held;
    }

    /// <summary>The set a printing belongs to, from its set code.</summary>
    public static string SetOf(CatalogueEntry printing)
    {
        // A null printing or metadata gives the empty set. "X-12" gives "X", and a code with no
        // dash is the set itself.
        string code = printing?.Metadata?.SetCode ?? string.Empty;
        int dash = code.IndexOf('-');
        return dash < 0 ? code : code.Substring(0, dash);
    }

    /// <summary>A printing's number within its set.</summary>
    public static int NumberOf(CatalogueEntry printing)
    {
        string code = printing?.Metadata?.SetCode ?? string.Empty;
        int dash = code.IndexOf('-');
        // With no dash or an unparsable number, the number is 0, so that printing sorts ahead of
        // numbered ones.
        return dash >= 0
            && int.TryParse(code.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? number
            : 0;
    }

    /// <summary>The catalogue's printings shelved one binder per set:
    /// sets in ordinal order, each binder's cards in number order,
    /// serial settling any tie.</summary>
    public static IReadOnlyList<Binder> Of(IEnumerable<CatalogueEntry> printings)
    {
        // Ordinal keys keep the shelf order the same in every culture.
        SortedDictionary<string, List<CatalogueEntry>> pages =
            new SortedDictionary<string, List<CatalogueEntry>>(StringComparer.Ordinal);
        // A null sequence yields an empty shelf.
        foreach (CatalogueEntry printing in printings ?? Array.Empty<CatalogueEntry>())
        {
            string set = SetOf(printing);
            if (!pages.TryGetValue(set, out List<CatalogueEntry> cards))
            {
                cards = new List<CatalogueEntry>();
                pages[set] = cards;
            }
            cards.Add(printing);
        }
        List<Binder> binders = new List<Binder>(pages.Count);
        foreach (KeyValuePair<string, List<CatalogueEntry>> page in pages)
        {
            page.Value.Sort(delegate (CatalogueEntry one, CatalogueEntry other)
            {
                int number = NumberOf(one).CompareTo(NumberOf(other));
                return number != 0
                    ? number
                    : string.CompareOrdinal(one.Metadata.Serial, other.Metadata.Serial);
            });
            // The binder count before the add is this binder's 0-based place on the shelf.
            binders.Add(new Binder(page.Key, binders.Count, page.Value));
        }
        return binders;
    }
}
