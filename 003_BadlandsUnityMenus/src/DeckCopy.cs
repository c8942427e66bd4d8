using System;
using System.Collections;
using System.Collections.Generic;
using Badlands.Client.Wire;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One copy in a deck: the definition it is, and the finish it wears.
    /// </summary>
    public readonly struct DeckCopy
    {
        /// <summary>
        /// No null check is made on card; the struct holds whatever it is given.
        /// </summary>
        public DeckCopy(string card, Finish finish)
        {
            Card = card;
            Finish = finish;
        }

        /// <summary>The card's definition id.</summary>
        public string Card { get; }

        /// <summary>Normally NonFoil, which for a copy is not 'no finish' but the standard one.</summary>
        public Finish Finish { get; }
    }

    /// <summary>
    /// One lane of a deck: its copies in order, each beside the finish it wears.
    /// </summary>
    /// <remarks>
    /// Read as a list of definition ids, so code that works in ids is unchanged; the finishes ride
    /// alongside, index-aligned.
    /// </remarks>
    public sealed class DeckCopies : IList<string>
    {
        /// <summary>
        /// The two lists must always be the same length. Every change below touches both together,
        /// or Finishes stops lining up with the cards.
        /// </summary>
        private readonly List<string> cards = new List<string>();
        private readonly List<Finish> finishes = new List<Finish>();

        public int Count => cards.Count;

        bool ICollection<string>.IsReadOnly => false;

        /// <summary>The card at a position. Writing one through resets that copy to the standard
        /// finish.</summary>
        public string this[int index]
        {
            get { return cards[index]; }
            set
            {
                cards[index] = value;
                // The old finish belonged to the card that was replaced, so it is not kept.
                finishes[index] = Finish.NonFoil;
            }
        }

        /// <summary>The finishes, index-aligned: [i] is the finish of the same copy [i] names.</summary>
        public IReadOnlyList<Finish> Finishes => finishes;

        /// <summary>Whether every copy wears the standard finish.</summary>
        public bool AllNonFoil => !finishes.Exists(each => each != Finish.NonFoil);

        /// <summary>The copies, each with the finish it wears.</summary>
        public IEnumerable<DeckCopy> Copies
        {
            get
            {
                for (int at = 0; at < cards.Count; at++)
                {
                    yield return new DeckCopy(cards[at], finishes[at]);
                }
            }
        }

        public Finish FinishOf(int index)
        {
            return finishes[index];
        }

        /// <summary>Changes the finish of an existing copy, in place.</summary>
        public void Refinish(int index, Finish finish)
        {
            // This check is explicit because finishes is only written here, and the error should
            // say there is no copy rather than name the list's own index.
            if (index < 0 || index >= cards.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "there is no copy there");
            }
            finishes[index] = finish;
        }

        public void Add(string card)
        {
            Add(card, Finish.NonFoil);
        }

        public void Add(string card, Finish finish)
        {
            cards.Add(card);
            finishes.Add(finish);
        }

        public void Add(DeckCopy copy)
        {
            Add(copy.Card, copy.Finish);
        }

        public void Insert(int index, string card)
        {
            Insert(index, card, Finish.NonFoil);
        }

        public void Insert(int index, string card, Finish finish)
        {
            cards.Insert(index, card);
            finishes.Insert(index, finish);
        }

        public void RemoveAt(int index)
        {
            cards.RemoveAt(index);
            finishes.RemoveAt(index);
        }

        /// <summary>Removes the first copy of a card, whatever finish it wears.</summary>
        public bool Remove(string card)
        {
            // Card ids are compared the way List<string> compares them, ordinally, so ids that
            // differ only in case are different cards.
            int index = cards.IndexOf(card);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            cards.Clear();
            finishes.Clear();
        }

        public bool Contains(string card)
        {
            return cards.Contains(card);
        }

        public int IndexOf(string card)
        {
            return cards.IndexOf(card);
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            cards.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Enumerates ids only. Code that needs finishes uses Copies or Finishes.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            return cards.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
