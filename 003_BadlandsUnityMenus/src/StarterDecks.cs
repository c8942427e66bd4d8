using System;
using System.Collections.Generic;
using UnityEngine;
using Badlands.Client.Wire;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One of the starter decks: a stable id, the name the player sees, and
    /// the deck code it is decoded from.
    /// </summary>
    public sealed class StarterDeck
    {
        internal StarterDeck(string id, string name, string code)
        {
            Id = id;
            Name = name;
            Code = code;
        }

        /// <summary>Stable starter id; distinct from the player-facing Name.</summary>
        public string Id { get; }
        /// <summary>Player-facing starter name. Do NOT use as a key.</summary>
        public string Name { get; }
        /// <summary>
        /// The deck code; decode with DeckCode.Decode.
        /// </summary>
        public string Code { get; }
    }

    /// <summary>
    /// The starter decks, and their seeding through this build's card set.
    /// </summary>
    public sealed class StarterDecks
    {
        /// <summary>The Starter Deck: Mercenaries' Id.</summary>
        public const string MercenariesId = "starter-mercenaries";
        /// <summary>Its name — what the player sees.</summary>
        public const string MercenariesName = "SD: Mercenaries";
        /// <summary>
        /// The starter's deck code.
        /// </summary>
        public const string MercenariesCode = "badlands://EM7KlEdtEX5FC5PiUr2HLlHGAQJYa9cbKlbuf2kItRB1sWEYZfnqrEqd82XFBnZW5oKIh0SjGbC1NLWmcLnZRQUu1NiYJBCaGPDEFL2xIIq6JbhwFn4UxTvPxZOx6czapkUwQw29QgiR0HfPUzeMH4w79oqETNCYZaijSNVZokyzef0hdYSZClqnPMzKXIBzOQC4UrVFuJLUt0eHFI3jNvptZHDgBGToPyv3qq4AYoN0Wkz82msXAG0QxdtXhlEv5WyBfO4cEpZI1f3xhmfeLXIwYFvxVii7EriKORM7xA3i5rkgMVM3CUWvW3Kp5ZJ28cj3p1r0BFQweK7";
        /// <summary>The Starter Deck: Rise of the Phoenix's Id.</summary>
        public const string PhoenixId = "starter-rise-of-the-phoenix";
        /// <summary>Its name — what the player sees.</summary>
        public const string PhoenixName = "SD: Rise of the Phoenix";
        /// <summary>
        /// The starter's deck code.
        /// </summary>
        public const string PhoenixCode = "badlands://3m7UXxWglsDtfF5srWoQ1vT0iBKrHHnYLLOJyHYEKddGSzSCMGc5VxhxH8mVEDOYDsSuC2yo9c1SCvjU4iJHGzvqdFkz19ljMHgCs50euPyS4f5j9J5OqTC8JAZUMzoKivucDfLb0w1Jkub6AFOZKmXroVy34GvhhDEO3icc6w21NQJ56eJqbkEU3mS0awgg1mr49WfvZZWIYmSVrmUSIeNMj9V8piYLzUMum5mixrUfEeMxuvuGxLSMQ5bJ6I0sFsZelcVmOtAQQ9FJcA0Jbro68FgS1yIM35QrGK9ELvSG1wVI2LkRqp2agVUYCFKMFtres8Xh2PZXUUvLN1";

        /// <summary>
        /// The two starters, in order.
        /// </summary>
        public static readonly IReadOnlyList<StarterDeck> Contract = new[]
        {
            new StarterDeck(MercenariesId, MercenariesName, MercenariesCode),
            new StarterDeck(PhoenixId, PhoenixName, PhoenixCode)
        };

        /// <summary>The card catalogue the starters decode against, read on every call.</summary>
        private readonly Func<CardCatalogue> catalogue;

        /// <summary>A closure, so a catalogue loaded after construction is the one decoded against.</summary>
        public StarterDecks(Func<CardCatalogue> catalogue) { this.catalogue = catalogue ?? throw new ArgumentNullException("catalogue"); }

        /// <summary>
        /// The starter decks, read through this build's own card set; none
        /// when the set cannot be read.
        /// </summary>
        public IReadOnlyList<DeckDocument> Decks()
        {
            DeckGuidance guidance;
            // The catalogue is read here, at call time, so a catalogue loaded after construction
            // is used; any failure reading it seeds no deck rather than throwing.
            try { guidance = new DeckGuidance(catalogue()); }
            catch (Exception cause)
            {
                // Say the limitation and seed nothing.
                Debug.LogWarning("the starter decks are not seeded: this build's card set could not be read — " + cause.Message);
                return new DeckDocument[0];
            }
            return Read(guidance);
        }

        /// <summary>
        /// The starter decks decoded against a card set, each under the
        /// name the game shows. A code that does not decode is skipped and logged.
        /// </summary>
        public static IReadOnlyList<DeckDocument> Read(DeckGuidance guidance)
        {
            if (guidance == null) throw new ArgumentNullException("guidance");
            var decks = new List<DeckDocument>(Contract.Count);
            foreach (var starter in Contract)
            {
                // Each starter decodes on its own, so one bad code skips that starter and the
                // other is still seeded.
                var reading = DeckCode.Decode(starter.Code, guidance);
                if (!reading.Succeeded)
                {
                    Debug.LogWarning("the starter deck " + starter.Id + " is not seeded: its code reads as " + reading.Outcome.ToString());
                    continue;
                }
                // The copy takes the stable Id and player-facing Name, so the seeded deck keeps
                // them whatever the decoded deck carried.
                decks.Add(reading.Deck.CopyAs(starter.Id, starter.Name));
            }
            return decks;
        }
    }
}
