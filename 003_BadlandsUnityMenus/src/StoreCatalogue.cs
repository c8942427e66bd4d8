/*
 * Holds the shop's offers as fixed lists, one per store category, and hands them out through Of.
 * Each StoreOffer keeps its raw English name, subtitle, tag and price, and translates them through
 * MenuWords each time a Shown property is read, so the text follows the current language. Packs,
 * starters, sleeves, avatars and top-ups are built once, when the type is initialised. The playmat
 * list is rebuilt whenever TableDressingCatalogue.Current no longer matches the one it was built
 * from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One offer in the shop, priced in runestones (◆).
    /// </summary>
    public sealed class StoreOffer
    {
        /// <summary>
        /// Optional delegate that replaces the default translation of Name. It is called on every
        /// read of ShownName rather than cached.
        /// </summary>
        private readonly Func<string> shownName;
        /// <summary>
        /// A null count means the offer has no price yet, so both Price and ShownPrice fall back to
        /// ComingSoon.
        /// </summary>
        private readonly int? runestones;

        internal StoreOffer(string key, string name, string sub, int? runestones, StoreArt shape, string resource,
                            string materialClass = null, string tag = null, bool owned = false,
                            Func<string> shownName = null)
        {
            Key = key;
            Name = name;
            Sub = sub;
            this.runestones = runestones;
            // Fixed at construction with invariant grouping, not localised: 1000 becomes "◆
            // 1,000". ShownPrice is the translated counterpart.
            Price = runestones.HasValue ? "◆ " + runestones.Value.ToString("#,##0", CultureInfo.InvariantCulture) : StoreCatalogue.ComingSoon;
            Shape = shape;
            Resource = resource;
            MaterialClass = materialClass;
            Tag = tag;
            Owned = owned;
            this.shownName = shownName;
        }

        /// <summary>The name as the player reads it in their own tongue.</summary>
        public string ShownName => shownName != null ? shownName() : MenuWords.Say(Name);

        public string ShownSub => MenuWords.Say(Sub);

        /// <summary>
        /// Goes through PriceLine, so digit grouping comes from MenuWords.Number rather than the
        /// invariant culture used for Price.
        /// </summary>
        public string ShownPrice => runestones.HasValue ? StoreCatalogue.PriceLine(runestones.Value) : MenuWords.Say(StoreCatalogue.ComingSoon);

        /// <summary>
        /// A missing tag stays null instead of being passed to Say.
        /// </summary>
        public string ShownTag => Tag != null ? MenuWords.Say(Tag) : null;

        public string Key { get; }
        public string Name { get; }
        public string Sub { get; }
        public string Price { get; }
        public StoreArt Shape { get; }
        public string Resource { get; }
        public string MaterialClass { get; }
        public string Tag { get; }

        public bool Owned { get; }
    }

    /// <summary>
    /// The shop's merchandise, as data.
    /// </summary>
    public static class StoreCatalogue
    {
        public const string Runestone = "◆";
        public const string ComingSoon = "COMING SOON";
        /// <summary>
        /// Format string with one placeholder, which Sleeves fills with the translated sleeve name.
        /// </summary>
        public const string SleeveName = "{0} SLEEVE";
        public const string PackResource = "Menus/pack/pack1";
        public const string BundleResource = "Menus/pack/pack2";
        public const string FirstAvatarResource = "Menus/avatars/p1-avatar";
        public const string SecondAvatarResource = "Menus/avatars/p2-avatar";
        public const string GildedAvatarClass = "mat-avatar-gilded";
        public const string AshenAvatarClass = "mat-avatar-ashen";

        private static readonly IReadOnlyList<StoreOffer> PackOffers = new StoreOffer[]
        {
            new StoreOffer("pack-founder", "WELCOME TO THE BADLANDS", "Founder's Edition · 8 cards per pack", 100, StoreArt.Box, PackResource, tag: "NEW"),
            new StoreOffer("pack-bundle", "TWELVE-PACK BUNDLE", "96 cards · saves 200", 1000, StoreArt.Box, BundleResource, tag: "12 PACKS"),
            new StoreOffer("pack-box", "BOOSTER BOX", "288 cards · saves 1,600", 2000, StoreArt.Box, PackResource, tag: "36 PACKS")
        };

        private static readonly IReadOnlyList<StoreOffer> StarterOffers = new StoreOffer[]
        {
            new StoreOffer("starter-phoenix", "PHOENIX REBORN DECK", "Legal out of the box", 500, StoreArt.Card, "CardBack")
        };

        private static readonly IReadOnlyList<StoreOffer> SleeveOffers = Sleeves();

        /// <summary>
        /// The catalogue that playmatOffers was built from, kept as the cache key for
        /// PlaymatOffers.
        /// </summary>
        private static TableDressingCatalogue playmatsFrom;
        private static IReadOnlyList<StoreOffer> playmatOffers;

        /// <summary>
        /// Localised counterpart of StoreOffer.Price, for example "◆ " followed by 500 as
        /// MenuWords.Number formats it.
        /// </summary>
        public static string PriceLine(int runestones) => "◆ " + MenuWords.Number(runestones);

        private static StoreOffer TopUp(int runestones, string sub, string tag)
        {
            // The amount gives both key and name: 1200 yields key "topup-1200" and name "◆ 1,200".
            // The price passed is null, so the offer shows ComingSoon as its price. The lambda
            // captures the amount so that ShownName stays localised.
            return new StoreOffer("topup-" + runestones.ToString(CultureInfo.InvariantCulture), "◆ " + runestones.ToString("#,##0", CultureInfo.InvariantCulture),
                sub, null, StoreArt.None, null, tag: tag, shownName: () => PriceLine(runestones));
        }

        private static readonly IReadOnlyList<StoreOffer> AvatarOffers = new StoreOffer[]
        {
            new StoreOffer("avatar-marshal", "GILDED MARSHAL", "Portrait · shown beside your rank", 400, StoreArt.Portrait, FirstAvatarResource, GildedAvatarClass),
            new StoreOffer("avatar-envoy", "ASHEN ENVOY", "Portrait · shown beside your rank", 400, StoreArt.Portrait, SecondAvatarResource, AshenAvatarClass),
            new StoreOffer("avatar-one", "DUELIST ONE", "Portrait · shown beside your rank", 250, StoreArt.Portrait, FirstAvatarResource),
            new StoreOffer("avatar-two", "DUELIST TWO", "Portrait · shown beside your rank", 250, StoreArt.Portrait, SecondAvatarResource)
        };

        /// <summary>
        /// Runs during type initialisation, so TopUp must not depend on fields that are declared
        /// later and not yet set.
        /// </summary>
        private static readonly IReadOnlyList<StoreOffer> TopUpOffers = new StoreOffer[]
        {
            TopUp(500, "A pack and change", null),
            TopUp(1200, "Twelve packs · 200 free", "POPULAR"),
            TopUp(2500, "A booster box · 500 free", null),
            TopUp(6500, "The season · 1,500 free", null)
        };

        private static IReadOnlyList<StoreOffer> PlaymatOffers
        {
            get
            {
                var current = TableDressingCatalogue.Current;
                // Rebuilds on first use, and again whenever the current catalogue differs from the
                // cached one. Otherwise the same list instance is returned.
                if (playmatOffers == null || current != playmatsFrom)
                {
                    playmatsFrom = current;
                    playmatOffers = Mats();
                }
                return playmatOffers;
            }
        }

        /// <summary>
        /// Returns the shared lists themselves, not copies. A category with no case gets the empty
        /// Nothing list, never null.
        /// </summary>
        public static IReadOnlyList<StoreOffer> Of(StoreCategory category)
        {
            switch (category)
            {
                case StoreCategory.Packs: return PackOffers;
                case StoreCategory.Starters: return StarterOffers;
                case StoreCategory.Sleeves: return SleeveOffers;
                case StoreCategory.Playmats: return PlaymatOffers;
                case StoreCategory.Avatars: return AvatarOffers;
                case StoreCategory.TopUp: return TopUpOffers;
                default: return Nothing;
            }
        }

        /// <summary>
        /// One shared empty list, returned for any category without its own case.
        /// </summary>
        private static readonly IReadOnlyList<StoreOffer> Nothing = new StoreOffer[0];

        private static IReadOnlyList<StoreOffer> Sleeves()
        {
            var offers = new List<StoreOffer>(DeckDressing.Sleeves.Count);
            // Each lambda captures its own iteration's sleeve, because a C# foreach variable is
            // scoped to each pass. Every sleeve offer is priced at 250 and marked as owned.
            foreach (var sleeve in DeckDressing.Sleeves)
                offers.Add(new StoreOffer("sleeve-" + sleeve.Key, sleeve.Name + " SLEEVE", "Sleeve · shown on every card back",
                    250, StoreArt.Card, "CardBack", sleeve.MaterialClass, owned: true,
                    shownName: () => MenuWords.Format(SleeveName, MenuWords.Say(sleeve.Name))));
            return offers;
        }

        private static IReadOnlyList<StoreOffer> Mats()
        {
            // Every playmat except the default one.
            var offers = new List<StoreOffer>();
            // The playmat with key "default" is skipped. Each remaining mat's name is translated
            // through DeckDressing.Shown at read time, and each is priced at 750 and marked as
            // owned.
            foreach (var mat in DeckDressing.Playmats)
                if (mat.Key != "default")
                    offers.Add(new StoreOffer("playmat-" + mat.Key, mat.Name, "Playmat · 60 × 35 cm",
                        750, StoreArt.Mat, mat.Resource, owned: true, shownName: () => DeckDressing.Shown(mat.Name)));
            return offers;
        }
    }
}
