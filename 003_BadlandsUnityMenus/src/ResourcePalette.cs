/*
 * Maps each colour-vision setting to a fixed colour for every resource, and turns the setting into
 * a stored string and back. Of reads the nested table. Vision and Value convert between a
 * preference string and a setting, so a string written by Value parses back to the same setting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Badlands.Client;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The colour each resource is drawn in. There is one set for normal colour
    /// vision, and one set each for protanopia, deuteranopia and tritanopia.
    /// </summary>
    public static class ResourcePalette
    {
        /// <summary>
        /// Every colour is fully opaque. The protanopia and deuteranopia sets hold the same six
        /// colours. All four sets key the same six resources, and a resource left out of one set
        /// makes Of throw for that vision.
        /// </summary>
        static readonly Dictionary<ColourVision, Dictionary<ResourceColour, Color32>> Table =
            new Dictionary<ColourVision, Dictionary<ResourceColour, Color32>>
        {
            [ColourVision.Off] = new Dictionary<ResourceColour, Color32>
            {
                [ResourceColour.Mana]    = new Color32(0x3a, 0x8e, 0xde, 0xff),
                [ResourceColour.Meat]    = new Color32(0xd0, 0x46, 0x3c, 0xff),
                [ResourceColour.Gold]    = new Color32(0xe0, 0xa9, 0x2e, 0xff),
                [ResourceColour.Cogs]    = new Color32(0xe8, 0xd2, 0x4a, 0xff),
                [ResourceColour.Hp]      = new Color32(0xe8, 0x77, 0x6a, 0xff),
                [ResourceColour.Bounty]  = new Color32(0x9a, 0x5e, 0xd6, 0xff),
            },
            [ColourVision.Protanopia] = new Dictionary<ResourceColour, Color32>
            {
                [ResourceColour.Mana]    = new Color32(0x00, 0x72, 0xb2, 0xff),
                [ResourceColour.Meat]    = new Color32(0xd5, 0x5e, 0x00, 0xff),
                [ResourceColour.Gold]    = new Color32(0xf0, 0xe4, 0x42, 0xff),
                [ResourceColour.Cogs]    = new Color32(0x00, 0x9e, 0x73, 0xff),
                [ResourceColour.Hp]      = new Color32(0xcc, 0x79, 0xa7, 0xff),
                [ResourceColour.Bounty]  = new Color32(0x56, 0xb4, 0xe9, 0xff),
            },
            [ColourVision.Deuteranopia] = new Dictionary<ResourceColour, Color32>
            {
                [ResourceColour.Mana]    = new Color32(0x00, 0x72, 0xb2, 0xff),
                [ResourceColour.Meat]    = new Color32(0xd5, 0x5e, 0x00, 0xff),
                [ResourceColour.Gold]    = new Color32(0xf0, 0xe4, 0x42, 0xff),
                [ResourceColour.Cogs]    = new Color32(0x00, 0x9e, 0x73, 0xff),
                [ResourceColour.Hp]      = new Color32(0xcc, 0x79, 0xa7, 0xff),
                [ResourceColour.Bounty]  = new Color32(0x56, 0xb4, 0xe9, 0xff),
            },
            [ColourVision.Tritanopia] = new Dictionary<ResourceColour, Color32>
            {
                [ResourceColour.Mana]    = new Color32(0x00, 0x5a, 0xc8, 0xff),
                [ResourceColour.Meat]    = new Color32(0xe6, 0x28, 0x28, 0xff),
                [ResourceColour.Gold]    = new Color32(0xff, 0xb4, 0x28, 0xff),
                [ResourceColour.Cogs]    = new Color32(0x78, 0x78, 0x78, 0xff),
                [ResourceColour.Hp]      = new Color32(0xff, 0x82, 0x96, 0xff),
                [ResourceColour.Bounty]  = new Color32(0xc8, 0x3c, 0x82, 0xff),
            },
        };

        /// <summary>The colour of a resource in a vision's set.</summary>
        public static Color32 Of(ResourceColour resource, ColourVision vision)
        {
            // These are two dictionary lookups. A vision or resource with no entry throws
            // KeyNotFoundException; there is no default colour.
            return Table[vision][resource];
        }

        /// <summary>Off when the preference is one this build does not have in it.</summary>
        public static ColourVision Vision(string value)
        {
            // Case is ignored, so "Tritanopia" and "tritanopia" both give Tritanopia. A null or
            // unrecognised string gives Off.
            return Enum.TryParse(value, true, out ColourVision vision) ? vision : ColourVision.Off;
        }

        /// <summary>
        /// Stores a setting as its lower-case enum name. For example, Deuteranopia becomes
        /// "deuteranopia", which Vision reads back because it parses without regard to case.
        /// </summary>
        public static string Value(ColourVision vision)
        {
            return vision.ToString().ToLowerInvariant();
        }
    }
}
