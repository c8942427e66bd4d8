/*
 * Turns a catalogue printing into a CardDrawing: an ordered list of layers plus separately
 * positioned glyphs, text lines and hit areas, all given as fractions of the card's cut. Lay
 * creates a private Face, which owns a TextSetter for the language and collects every output. It
 * adds the fixed layers, then calls each Set* step in turn; every step shapes its text through the
 * setter, places the glyphs with Face.Place and records an area keyed by element and index.
 * Lengths are measured in card-height units and multiplied by WPerH to become card-width
 * fractions.
 */
using System ;
using System.Collections.Generic ;
using System.Globalization ;
using System.Linq ;
using System.Text ;
using Badlands.Client.Wire ;
using UnityEngine ;
using UnityEngine.TextCore ;

namespace Badlands.Unity.Presentation.LiveCard
   {
   /// <summary>
   /// Lays a printing out as text and pictures, rather than a picture of text.
   /// </summary>
   /// <remarks>
   /// Every box below is a fraction of the card's cut, so the render side can fit it to the
   /// card's own shape.
   /// </remarks>
   public static class LiveCardLayout
      {
      private static readonly Color White = Color.white ;
      private static readonly Color Black = Color.black ;
      /// <summary>
      /// Gold is used again as the trigger chip's fill and as the ink for the UR and SUR rarities.
      /// </summary>
      private static readonly Color Gold = new Color32( 255 , 215 , 0 , 255 ) ;
      /// <summary>
      /// Fill for the bars behind the requirements. They are added with CardBlend.Darken.
      /// </summary>
      private static readonly Color Band = new Color32( 133 , 22 , 25 , 255 ) ;
      /// <summary>
      /// Flat grey given to the art layer, which is created with no image of its own.
      /// </summary>
      private static readonly Color NoArt = new Color32( 51 , 51 , 51 , 255 ) ;

      /// <summary>
      /// The card's cut height, in viewport units.
      /// </summary>
      public const float CutHeightVmin = 69.72192f ;

      /// <summary>
      /// The card's cut width, in viewport units.
      /// </summary>
      public const float CutWidthVmin = 49.80137f ;

      private const float SheetWidthVmin = 58.961475f ;
      private const float CutLeftVmin = 4.5800533f ;
      private const float CutTopVmin = 5.139042f ;
      private const float ArtLeftVmin = 3.3500836f ;
      private const float ArtTopVmin = 3.9866f ;
      private const float ArtWidthVmin = 52.22781f ;
      private const float ArtHeightVmin = 72.0268f ;
      private const float E = 0.900335f ;
      /// <summary>
      /// The ratio of cut height to cut width (69.72192 / 49.80137 ≈ 1.4). Multiplying a length
      /// measured in card-height units by it gives the same length as a fraction of card width.
      /// Dividing by it, as the wrap widths do, converts the other way.
      /// </summary>
      private const float WPerH = 1.4f ;
      public const float EffectSize = 0.018724183f ;
      public const float TypeLineSize = 0.02839853f ;
      private const float NameSize = 0.038739685f ;
      private const float CostSize = 0.06456614f ;
      private const float RequirementSize = 0.02259815f ;
      private const float StatsSize = 0.08716429f ;
      private const float FooterSize = 0.019369842f ;
      private const float RegulationSize = 0.021306828f ;
      /// <summary>
      /// Widest the name may be, as a fraction of card width, before SetName squeezes it
      /// horizontally.
      /// </summary>
      public const float NameRoom = 0.63f ;
      private const float CostLeft = 0.7926f ;
      private const float CostRight = 0.8648f ;
      private const float CostTop = 0.041f ;
      private const float CostIconLeft = 0.771f ;
      private const float CostIconTop = 0.04500001f ;
      private const float CostShift = 0.12f ;
      public const float TypeLineRight = 0.9444f ;
      private const float OverlayLeft = 0.0675f ;
      private const float OverlayWidth = 0.865f ;
      private const float OverlayTop = 0.465f ;
      private const float OverlayHeight = 0.2f ;
      /// <summary>
      /// Highest card fraction a requirement's hit area may start at. SetRequirements clamps each
      /// area's top to it, even when the bar itself is drawn above it.
      /// </summary>
      public const float RequirementCeiling = 0.4638f ;
      private const float TextBoxTop = 0.71f ;
      private const float TextBoxLeft = 0.075f ;
      private const float TextBoxWidth = 0.85f ;
      /// <summary>
      /// Lowest card fraction an effect's hit area may reach. SetEffects clips each area's bottom
      /// to it.
      /// </summary>
      public const float EffectFloor = 0.9338f ;
      /// <summary>
      /// Side of a trigger chip, in viewport units. It is converted with X for the width and Y for
      /// the height, so the chip stays square on the card.
      /// </summary>
      private const float IconVmin = 3f ;

      /// <summary>
      /// Converts a horizontal length in viewport units to a fraction of the cut's width. For
      /// example, X(49.80137) is 1.
      /// </summary>
      private static float X ( float vmin )
         => vmin / CutWidthVmin ;

      /// <summary>
      /// Converts a vertical length in viewport units to a fraction of the cut's height.
      /// </summary>
      private static float Y ( float vmin )
         => vmin / CutHeightVmin ;

      /// <summary>
      /// A point of the art, given as its own fraction of the picture.
      /// </summary>
      private static float ArtX ( float fraction )
         => X( ArtLeftVmin + fraction * ArtWidthVmin - CutLeftVmin ) ;

      /// <summary>
      /// Vertical counterpart of ArtX. Because the art starts above the cut (3.9866 &lt; 5.139042),
      /// ArtY(0) is negative, at about -0.0165.
      /// </summary>
      private static float ArtY ( float fraction )
         => Y( ArtTopVmin + fraction * ArtHeightVmin - CutTopVmin ) ;

      /// <summary>
      /// The artboard, which is the picture the sheet reserves, within the card.
      /// </summary>
      public static Rect Artboard
         => new Rect( ArtX( 0f ) , ArtY( 0f ) , X( ArtWidthVmin ) , Y( ArtHeightVmin ) ) ;

      /// <summary>
      /// The fullbleed frame's box, which reaches past the card's cut on every side.
      /// </summary>
      public static Rect Bleed
         => new Rect( ArtX( -0.064785115f ) , ArtY( -0.054883722f ) , X( 58.96148f ) , Y( 80f ) ) ;

      /// <summary>
      /// Left edge and top of the name, as card fractions fixed at type initialisation. SetName
      /// adds the font's ascent to the y to reach the baseline.
      /// </summary>
      private static readonly Vector2 NameBox = new Vector2( ArtX( 0.115f ) , ArtY( 0.062f ) ) ;
      /// <summary>
      /// Left edge and top of the type line. SetTypeLine also measures the line's room from this x
      /// to TypeLineRight.
      /// </summary>
      private static readonly Vector2 TypeLineBox = new Vector2( ArtX( 0.085f ) , ArtY( 0.6725f ) ) ;

      /// <summary>
      /// Lays a printing out.
      /// </summary>
      public static CardDrawing Lay ( CatalogueEntry printing , GameLanguage language , float effectSize = EffectSize )
         {
         // Throws ArgumentNullException for a null printing before anything is laid out.
         if (printing == null)
            {
            throw new ArgumentNullException( nameof( printing ) ) ;
            }

         var face = new Face( language ) ;
         // Splits the rules text into requirement strings and styled effects, which
         // SetRequirements and SetEffects consume below.
         var styled = CardStyler.Style( printing.RulesText , language ) ;
         // Legendary creatures change many choices: the text mask instead of the text box, white
         // effect ink, the bounty icon and word, the stats ribbon and the frame.
         var legend = printing.Kind == CardKind.LegendaryCreature ;

         // The art's place, dark until Render fills it with the printing's art.
         face.Layers.Add(
            new CardLayer( CardLayerKind.Art , null , Artboard , CardBlend.Normal , 1f , NoArt , null , 0f ) ) ;

         // Requirements are set before the other images are added, because their bars become band
         // layers that must come right after the art in the list.
         var ceiling = SetRequirements( face , styled.Requirements ) ;
         foreach (var bar in ceiling)
            {
            face.Layers.Add(
               new CardLayer( CardLayerKind.Band , null , bar , CardBlend.Darken , 1f , Band , null , 0f ) ) ;
            }

         // From here the Add calls fix the order of the layer list handed to CardDrawing. The Set*
         // calls further down append their own layers after the overlay text layer: the cost icon,
         // trigger chips, the equipment atk or shield images and the regulation box.
         face.Layers.Add(
            legend
               ? new CardLayer( CardLayerKind.Image , "textmask.png" , Artboard , CardBlend.Multiply , 0.8f )
               : new CardLayer( CardLayerKind.Image , "textbox.png" , Artboard ) ) ;
         face.Layers.Add(
            new CardLayer( CardLayerKind.Text , "requirements" , Artboard ) ) ;
         face.Layers.Add(
            new CardLayer( CardLayerKind.Image , TypeIcon( printing.Kind ) , Artboard ) ) ;
         face.Layers.Add(
            new CardLayer( CardLayerKind.Image , Frame( printing ) , Bleed ) ) ;
         face.Layers.Add(
            new CardLayer(
               CardLayerKind.Image ,
               legend ? "legendarycreature.png" : Lower( printing.ResourceType ) + ".png" ,
               Artboard ) ) ;

         // The ribbon image is added only for creatures and legendary creatures. Equipment stats
         // are shown without it, through the images SetStats adds.
         if (printing.Kind == CardKind.Creature || legend)
            {
            face.Layers.Add(
               new CardLayer( CardLayerKind.Image , "statsribbon.png" , Artboard ) ) ;
            }

         face.Layers.Add(
            new CardLayer( CardLayerKind.Text , "overlay" , Artboard ) ) ;

         // These steps only append to the face, and each keys its areas by its own element, so
         // they do not overwrite one another's areas.
         SetName( face , printing.Name , language ) ;
         SetCost( face , printing , legend ) ;
         SetTypeLine( face , printing , language ) ;
         SetEffects( face , styled.Effects , legend , effectSize ) ;
         SetStats( face , printing ) ;
         SetFooter( face , printing.Metadata ) ;

         // Both squeeze factors are read from the face here, after SetName and SetTypeLine have
         // set them.
         return new CardDrawing( face.Layers , face.Glyphs , face.NameXScale , face.Lines , face.Missing , face.Areas , face.TypeLineXScale ) ;
         }

      /// <summary>
      /// The fullbleed frame for a printing, whose kind is its colour.
      /// </summary>
      public static string Frame ( CatalogueEntry printing )
         => printing.Kind switch
            {
            CardKind.LegendaryCreature => "Legend BG fullbleed.png" ,
            CardKind.Wish => "Wish BG fullbleed.png" ,
            _ => $"{printing.ResourceType} BG fullbleed.png"
            } ;

      /// <summary>
      /// The type-line icon for a printing.
      /// </summary>
      private static string TypeIcon ( CardKind kind )
         => kind == CardKind.LegendaryCreature ? "legendary.png" : Lower( kind ) + ".png" ;

      /// <summary>
      /// Lower-cases an enum or other value's ToString with invariant rules. The result builds
      /// image names such as a resource type's ".png" or ".svg".
      /// </summary>
      private static string Lower ( object named )
         => named.ToString( ).ToLowerInvariant( ) ;

      /// <summary>
      /// The printing's name, across the upper red band.
      /// </summary>
      private static void SetName ( Face face , string english , GameLanguage language )
         {
         // The name is translated first and then upper-cased, so the translation table is looked
         // up with the English name exactly as printed.
         var name = Upper( Translated( english , language ) , language ) ;
         var source = new List<Span> { new Span( name , CardTypeface.Title , CardInk.BoldItalic ) } ;
         // NameBox.y is the top of the line. Adding the ascent scaled to NameSize gives the
         // baseline that Place expects.
         var top = NameBox.y + CardFonts.MetricsOf( CardTypeface.Title ).Ascent * NameSize ;

         var set = face.Setter.Set( source , NameSize , float.MaxValue , float.MaxValue ) ;
         // Takes the larger of the advance width and the ink width, so glyphs that overhang their
         // advance still fit, and converts the result to card-width fractions.
         var natural = UnityEngine.Mathf.Max( set.LineWidth( 0 ) , set.InkWidth( 0 ) ) * WPerH ;
         // For example, a natural width of 0.84 gives 0.63 / 0.84 = 0.75, so the name is drawn at
         // three quarters of its width. Names that fit keep a scale of 1.
         face.NameXScale = natural > NameRoom ? NameRoom / natural : 1f ;

         face.Place( set , CardElement.Name , 0 , NameBox.x , top , NameSize , White , null , 0f , false , face.NameXScale ) ;

         // The hit area spans the whole room NameRoom allows, not the drawn width, from the card's
         // top down to OverlayHeight.
         face.Areas[ (CardElement.Name, 0) ] = Rect.MinMaxRect( NameBox.x - 0.01f , 0f , NameBox.x + NameRoom + 0.0001f , OverlayHeight ) ;
         }

      /// <summary>
      /// The resource cost inside the disc and its type icon beside it.
      /// </summary>
      private static void SetCost ( Face face , CatalogueEntry printing , bool legend )
         {
         // The figure and its icon are white on legendary creatures and on the Fury and Mana
         // discs, and black on every other resource.
         var ink = legend
                      || printing.ResourceType == ResourceType.Fury
                      || printing.ResourceType == ResourceType.Mana
                      ? White
                      : Black ;

         var value = new List<Span>
                     {
                        new Span(
                           printing.ResourceValue.ToString( CultureInfo.InvariantCulture ) ,
                           CardTypeface.Title ,
                           CardInk.BoldItalic ) ,
                     } ;
         var set = face.Setter.Set( value , CostSize , float.MaxValue , float.MaxValue ) ;

         // The cost is set on one line with no width limit, so LineWidth(0) is its full advance,
         // converted to card-width fractions.
         var width = set.LineWidth( 0 ) * WPerH ;
         // Centres the figure between CostLeft and CostRight. For example, a width of 0.05 gives
         // 0.8287 - 0.025 = 0.8037.
         var left = (CostLeft + CostRight) / 2f - width / 2f ;
         var metrics = CardFonts.MetricsOf( CardTypeface.Title ) ;
         // Centres the font's line height inside an em box of CostSize starting at CostTop, then
         // moves down by the ascent to reach the baseline. Place receives this value as its
         // baseline.
         var top = CostTop + ((1f - metrics.Height) / 2f + metrics.Ascent) * CostSize ;

         face.Place( set , CardElement.Cost , 0 , left , top , CostSize , ink , null , 0f , false , 1f ) ;

         // The area pads the disc by 0.02 on each side and is 1.2 cost sizes tall.
         face.Areas[ (CardElement.Cost, 0) ] = Rect.MinMaxRect( CostLeft - 0.02f , CostTop , CostRight + 0.02f , CostTop + 1.2f * CostSize ) ;

         // The icon's width is its height at the card's own aspect.

         var iconSize = 0.051652916f ;

         face.Layers.Add(
            new CardLayer(
               CardLayerKind.Icon ,
               legend ? "bounty.svg" : Lower( printing.ResourceType ) + ".svg" ,
               new Rect( 0.86229265f , 0.043905478f , iconSize * WPerH , iconSize ) ,
               CardBlend.Normal ,
               1f ,
               ink ) ) ;
         }

      /// <summary>
      /// The type line under a printing: its kind, its tribes and its cost, upper-cased.
      /// </summary>
      public static string TypeLine ( CatalogueEntry printing , GameLanguage language )
         {
         // The kind always comes first. A legendary creature uses its own legend wording, and
         // every other kind goes through KindPhrase.
         var parts = new List<string>
                     {
                        printing.Kind == CardKind.LegendaryCreature ? Narration.LegendKind( language ) : Narration.Template( language , KindPhrase( printing.Kind ) ) ,
                     } ;

         // Tribes come only from Stats. A printing without Stats gets no tribe parts.
         if (printing.Stats != null)
            {
            parts.AddRange(
               printing.Stats.Subtypes.Select(
                  tribe => Narration.Template( language , TribePhrase( tribe ) ) ) ) ;
            }

         if (printing.Kind == CardKind.LegendaryCreature)
            {
            // English writes the number before "Bounty" directly. Other languages take the bounty
            // template and substitute the value for its "{n}" placeholder.
            var bounty = language switch
               {
               GameLanguage.English => $"{printing.ResourceValue} Bounty" ,
               _ => Narration.Template( language , Phrase.CardEconomyBounty ).Replace( "{n}" , printing.ResourceValue.ToString( CultureInfo.InvariantCulture ) )
               } ;
            parts.Add( bounty ) ;
            }
         else
            {
            var noun = Narration.Template( language , ResourcePhrase( printing.ResourceType ) ) ;
            // A resource value of 0 leaves only the resource noun. Otherwise the number comes
            // first, as in "3" followed by the noun.
            parts.Add( printing.ResourceValue == 0 ? noun : $"{printing.ResourceValue} {noun}" ) ;
            }

         // Parts are joined with " / " and upper-cased by the language's rules. The result is a
         // kind, any tribes, then the cost, such as a kind phrase, one tribe and "3" plus a
         // resource noun.
         return Upper( string.Join( " / " , parts ) , language ) ;
         }

      /// <summary>
      /// The printing's type line under its art.
      /// </summary>
      private static void SetTypeLine ( Face face , CatalogueEntry printing , GameLanguage language )
         {
         var source = new List<Span>
                      {
                         new Span(
                            TypeLine( printing , language ) ,
                            CardTypeface.Title ,
                            CardInk.BoldItalic ) ,
                      } ;

         // Baseline of the type line: the top of TypeLineBox plus the scaled ascent, as in
         // SetName.
         var top = TypeLineBox.y + CardFonts.MetricsOf( CardTypeface.Title ).Ascent * TypeLineSize ;

         var set = face.Setter.Set( source , TypeLineSize , float.MaxValue , float.MaxValue ) ;
         var natural = UnityEngine.Mathf.Max( set.LineWidth( 0 ) , set.InkWidth( 0 ) ) * WPerH ;
         // Room runs from the type line's left edge to TypeLineRight. A longer line is squeezed by
         // room / natural, the same way the name is.
         var room = TypeLineRight - TypeLineBox.x ;
         face.TypeLineXScale = natural > room ? room / natural : 1f ;

         face.Place( set , CardElement.TypeLine , 0 , TypeLineBox.x , top , TypeLineSize , White , null , 0f , false , face.TypeLineXScale ) ;

         // A fixed-height area from just above the box's top to 0.045 below it, independent of the
         // font.
         face.Areas[ (CardElement.TypeLine, 0) ] = Rect.MinMaxRect(
            TypeLineBox.x - 0.01f ,
            TypeLineBox.y - 0.01f ,
            TypeLineRight ,
            TypeLineBox.y + 0.045f ) ;
         }

      /// <summary>
      /// Any kind not listed, including the plain creature, falls back to the creature phrase.
      /// </summary>
      private static Phrase KindPhrase ( CardKind kind )
         => kind switch
            {
            CardKind.Spell => Phrase.KindSpell ,
            CardKind.Trap => Phrase.KindTrap ,
            CardKind.Equipment => Phrase.KindEquipment ,
            CardKind.Arena => Phrase.KindArena ,
            CardKind.LegendaryCreature => Phrase.KindLegendaryCreature ,
            CardKind.Wish => Phrase.KindWish ,
            _ => Phrase.KindCreature
            } ;

      /// <summary>
      /// Any tribe not listed falls back to the beast phrase.
      /// </summary>
      private static Phrase TribePhrase ( Subtype tribe )
         => tribe switch
            {
            Subtype.Warrior => Phrase.TribeWarrior ,
            Subtype.Elemental => Phrase.TribeElemental ,
            Subtype.Machine => Phrase.TribeMachine ,
            Subtype.Angel => Phrase.TribeAngel ,
            Subtype.Demon => Phrase.TribeDemon ,
            Subtype.Draconic => Phrase.TribeDraconic ,
            Subtype.Mage => Phrase.TribeMage ,
            _ => Phrase.TribeBeast
            } ;

      /// <summary>
      /// Any resource not listed falls back to the mana phrase.
      /// </summary>
      private static Phrase ResourcePhrase ( ResourceType resource )
         => resource switch
            {
            ResourceType.Fury => Phrase.ResourceFury ,
            ResourceType.Gold => Phrase.ResourceGold ,
            ResourceType.Sparks => Phrase.ResourceSparks ,
            ResourceType.Universal => Phrase.ResourceUniversal ,
            _ => Phrase.ResourceMana
            } ;

      /// <summary>
      /// The requirement panel under the red band: each requirement on a bar of its own.
      /// </summary>
      /// <remarks>
      /// The bars are stacked bottom upwards, and the returned rectangles are the same bars,
      /// which the red band is drawn into.
      /// </remarks>
      private static List<Rect> SetRequirements ( Face face , IReadOnlyList<string> requirements )
         {
         var ceiling = new List<Rect>( ) ;
         // With no requirements, no bars or text are placed and the empty list leads Lay to add no
         // band layers.
         if (requirements.Count == 0)
            {
            return ceiling ;
            }

         // The panel width in viewport units is OverlayWidth of the art's width. The text is inset
         // by 1% of it on the left.
         var panel = OverlayWidth * ArtWidthVmin ;
         var inset = 0.01f * panel ;
         var left = ArtX( OverlayLeft ) ;
         var panelLeft = left + X( inset ) ;
         var panelWidth = X( panel - inset ) ;
         // One viewport unit of indent, as a card-width fraction. Place applies it to a
         // requirement's first line only.
         var indent = X( 1f ) ;
         var metrics = CardFonts.MetricsOf( CardTypeface.TextBoldItalic ) ;
         var glyphHeight = metrics.Height * RequirementSize ;
         var gap = Y( 0.43216082f ) ;
         var border = Y( 0.1f ) ;

         var set = new List<Setting> ( ) ;
         for (var i = 0 ; i < requirements.Count ; i++)
            {
            // Each requirement is numbered from 1, such as "1. " followed by its text, in bold
            // italic.
            var source = new List<Span> { new Span( $"{i + 1}. {requirements[ i ]}" , CardTypeface.TextBoldItalic , CardInk.BoldItalic ) } ;
            // The setter takes widths in card-height units, so the width fractions are divided by
            // WPerH. The first line's width is narrower by the indent, which matches where Place
            // starts that line.
            set.Add( face.Setter.Set( source , RequirementSize , (panelWidth - indent) / WPerH , panelWidth / WPerH ) ) ;
            }

         // The lowest bar's bottom edge. The bars are stacked upward from here.
         var bottom = ArtY( 0.665f ) ;

         // Walks backward so that the last requirement sits lowest. Insert(0, ...) then leaves the
         // returned bars in requirement order.
         for (var i = requirements.Count - 1 ; 0 <= i ; i--)
            {
            // A bar is as tall as its wrapped lines plus a border above and below. For example, 2
            // lines give 2 × glyphHeight + 2 × Y(0.1).
            var height = set[ i ].LineCount * glyphHeight + 2f * border ;
            var top = bottom - height ;

            var bar = new Rect( left , top , X( panel ) , height ) ;
            ceiling.Insert( 0 , bar ) ;

            // The baseline sits one border below the bar's top plus the ascent. The text is white
            // with a black halo of Y(0.3) and a shadow, and the first line is indented.
            face.Place(
               set[ i ] , CardElement.Requirement , i , panelLeft , top + border + metrics.Ascent * RequirementSize ,
               RequirementSize , White , Black , Y( 0.3f ) , true , 1f , indent ) ;

            face.Areas[ (CardElement.Requirement, i) ] = Rect.MinMaxRect( left , UnityEngine.Mathf.Max( top , RequirementCeiling ) , left + bar.width , top + height ) ;

            // The next bar ends a fixed gap above this one's top.
            bottom = top - gap ;
            }

         return ceiling ;
         }

      /// <summary>
      /// The effect panel: each effect's paragraphs in their own box, with the trigger chip
      /// centred beside them.
      /// </summary>
      private static void SetEffects ( Face face , IReadOnlyList<StyledEffect> effects , bool legend , float size )
         {
         // The box's left edge and width, in viewport units, used for the wrap width, the text's
         // left edge and the hit area.
         const float boxLeft = 3.6871166f ;
         const float boxWidth = 42.39364f ;

         var sizeVmin = size * CutHeightVmin ;
         var textWidth = 0.9f * boxWidth - 0.5f ;
         // The text starts to the right of the chip column: its width plus a space that grows with
         // the text size, plus half a unit.
         var textLeft = X( boxLeft + IconVmin + 0.35f * sizeVmin + 0.5f ) ;
         var chipLeft = X( boxLeft ) ;
         var wrap = X( textWidth ) ;
         var metrics = CardFonts.MetricsOf( CardTypeface.Text ) ;
         var glyphHeight = metrics.Height * size ;
         var gap = Y( 0.4501675f ) ;
         // Bulleted paragraphs are moved right by 1.2 em, converted to card width, and lose that
         // much wrap width. Face.Bullet centres its dot in the same width.
         var indent = 1.2f * size * WPerH ;
         // The first effect starts one viewport unit below TextBoxTop of the art. Each later
         // effect starts below the previous one's box plus gap.
         var top = ArtY( TextBoxTop ) + Y( 1f ) ;
         // Legendary creatures print effects in white with a black halo. Every other kind uses
         // black text with a white halo.
         var ink = legend ? White : Black ;
         var halo = legend ? Black : White ;

         // First pass: measure every paragraph of the effect and record its offset from the
         // effect's top. Second pass: place the paragraphs once the box height is known.
         for (var effect = 0 ; effect < effects.Count ; effect++)
            {
            var sets = new List<( Setting Set, float Left, float Top )> ( ) ;
            var contents = 0f ;
            var point = false ;

            foreach (var paragraph in effects[ effect ].Paragraphs)
               {
               // Adds 0.2 em of space each time the text switches from plain paragraphs into a
               // bullet run or back out of one.
               if (paragraph.Bullet && !point)
                  {
                  contents += 0.2f * size ;
                  point = true ;
                  }
               else if (!paragraph.Bullet && point)
                  {
                  contents += 0.2f * size ;
                  point = false ;
                  }

               var left = paragraph.Bullet ? textLeft + indent : textLeft ;
               var width = paragraph.Bullet ? wrap - indent : wrap ;
               var set = face.Setter.Set( Spans( paragraph ) , size , width / WPerH , width / WPerH ) ;

               // The offset stored is the height measured before this paragraph, so each paragraph
               // is placed directly below the previous one.
               sets.Add( (set, left, contents) ) ;
               contents += set.LineCount * glyphHeight ;
               // Each bulleted paragraph also gets 0.1 em of space after it.
               if (paragraph.Bullet)
                  {
                  contents += 0.1f * size ;
                  }
               }

            // A bullet run that ends the effect still gets its closing 0.2 em.
            if (point)
               {
               contents += 0.2f * size ;
               }

            var chipSize = Y( IconVmin ) ;
            // The box is at least a chip tall. Shorter text is centred in it: with chipSize ≈
            // 0.043 and contents 0.03, the text moves down by 0.0065.
            var box = Mathf.Max( chipSize , contents ) ;
            var textTop = top + (box - contents) / 2f ;

            // Line numbers continue across the paragraphs of one effect, so each placed line has
            // its own number under the effect's index.
            var line = 0 ;
            for (var index = 0 ; index < sets.Count ; index++)
               {
               var (set, left, offset) = sets[ index ] ;
               var baseline = textTop + offset + metrics.Ascent * size ;

               face.Place( set , CardElement.Effect , effect , left , baseline , size , ink , halo , Y( 0.5f ) , false , 1f , 0f , line ) ;

               if (effects[ effect ].Paragraphs[ index ].Bullet)
                  {
                  // The bullet is drawn on the paragraph's first line, in the indent just left of
                  // the text.
                  face.Bullet( effect , line , left - indent , baseline , size , ink , halo ) ;
                  }

               line += set.LineCount ;
               }

            // The chip is centred vertically in the same box as the text.
            var chipTop = top + (box - chipSize) / 2f ;

            face.Layers.Add(
               new CardLayer(
                  CardLayerKind.Trigger ,
                  TriggerIcon( effects[ effect ].Trigger ) ,
                  new Rect( chipLeft , chipTop , X( IconVmin ) , chipSize ) ,
                  CardBlend.Normal ,
                  1f ,
                  Gold ,
                  Black ,
                  0f ,
                  0f ) ) ;

            // The area covers the box's width plus two units, from the box's top down to its
            // bottom or EffectFloor, whichever is higher.
            face.Areas[ (CardElement.Effect, effect) ] = Rect.MinMaxRect(
               ArtX( TextBoxLeft ) ,
               top ,
               ArtX( TextBoxLeft ) + X( boxWidth + 2f ) ,
               Mathf.Min( top + box , EffectFloor ) ) ;

            // Moves the next effect below this box by a fixed gap. The stacking is not limited
            // here, so long text can run past EffectFloor while its area stops at it.
            top += box + gap ;
            }
         }

      /// <summary>
      /// The text spans for one paragraph's inks, in the body type's regular, bold, italic and
      /// bold italic.
      /// </summary>
      private static List<Span> Spans ( StyledParagraph paragraph )
         => paragraph.Runs
             .Select( run => new Span( run.Text , TextFace( run.Ink ) , run.Ink , run.Unbroken ) )
             .ToList( ) ;

      /// <summary>
      /// The typeface a run's ink is measured and placed in.
      /// </summary>
      private static CardTypeface TextFace ( CardInk ink )
         => ink switch
            {
            CardInk.Bold => CardTypeface.TextBold ,
            CardInk.Italic => CardTypeface.TextItalic ,
            CardInk.BoldItalic => CardTypeface.TextBoldItalic ,
            _ => CardTypeface.Text
            } ;

      /// <summary>
      /// The game's own trigger chip for a trigger.
      /// </summary>
      public static string TriggerIcon ( Trigger trigger )
         => trigger switch
            {
            Trigger.Battle => "sword.svg" ,
            _ => Lower( trigger ) + ".svg"
            } ;

      /// <summary>
      /// The creature's power and toughness on the red stats ribbon.
      /// </summary>
      private static void SetStats ( Face face , CatalogueEntry printing )
         {
         // Both stay null unless set below. A null value places no number for that side.
         int? atk = null ;
         int? hp = null ;

         // Printings with Stats take attack and maximum health from them, even when a value is 0.
         // Equipment is checked only when Stats is null.
         if (printing.Stats != null)
            {
            atk = printing.Stats.BaseAtk ;
            hp = printing.Stats.BaseMaxHp ;
            }
         else if (printing.Kind == CardKind.Equipment && printing.EquipmentStats != null)
            {
            // An equipment value of 0 gets neither its number nor its image, so equipment can show
            // attack only, shield only, both or neither.
            if (printing.EquipmentStats.Atk != 0)
               {
               atk = printing.EquipmentStats.Atk ;
               face.Layers.Add( new CardLayer( CardLayerKind.Image , "atk.png" , Artboard ) ) ;
               }

            if (printing.EquipmentStats.Shield != 0)
               {
               hp = printing.EquipmentStats.Shield ;
               face.Layers.Add( new CardLayer( CardLayerKind.Image , "shield.png" , Artboard ) ) ;
               }
            }

         const float statsLeft = 2.5565462f ;
         const float statsWidth = 45.046486f ;
         const float statsHeight = 6.0772614f ;

         // The ribbon's top is set relative to a point on the art, lifted by 18% of the ribbon's
         // height. The baseline is that top plus the stats font's ascent.
         var ribbonTop = ArtY( 0.1025f ) - Y( 0.18f * statsHeight ) ;
         var baseline = ribbonTop + CardFonts.MetricsOf( CardTypeface.Stats ).Ascent * StatsSize ;
         // Each number is centred in a slot 17.5% of the ribbon wide.
         var half = X( 0.175f * statsWidth ) ;

         if (atk is int power)
            {
            SetStat( face , CardElement.Atk , power , X( statsLeft ) , half , baseline , ribbonTop ) ;
            }

         if (hp is int health)
            {
            // The health slot is flush with the ribbon's right end: its left edge is the right end
            // minus one slot.
            SetStat( face , CardElement.Hp , health , X( statsLeft + statsWidth ) - half , half , baseline , ribbonTop ) ;
            }
         }

      private static void SetStat ( Face face , CardElement element , int value , float left , float width , float baseline , float top )
         {
         var source = new List<Span> { new Span( value.ToString( CultureInfo.InvariantCulture ) , CardTypeface.Stats , CardInk.Bold ) } ;
         var set = face.Setter.Set( source , StatsSize , float.MaxValue , float.MaxValue ) ;

         // Centres the number in its slot. For example, a slot of 0.16 and a width of 0.06 put it
         // 0.05 from the slot's left edge.
         var centre = left + (width - set.LineWidth( 0 ) * WPerH) / 2f ;
         face.Place( set , element , 0 , centre , baseline , StatsSize , White , null , 0f , false , 1f ) ;

         // The area pads the slot by 0.02 on each side and has a fixed height.
         face.Areas[ (element, 0) ] = new Rect( left - 0.02f , top , width + 0.04f , 0.13946287f ) ;
         }

      /// <summary>
      /// The footer: the illustrator on the left, then on the right the regulation in its box
      /// and the edition, rarity and serial, with the rarity in its own colour.
      /// </summary>
      private static void SetFooter ( Face face , CardMetadata metadata )
         {
         var left = ArtX( 0.08f ) ;
         var right = ArtX( 0.92f ) ;

         // The footer's centre line, as a point on the art.
         var baseline = ArtY( 0.9475f ) ;
         var box = RegulationSize ;
         // The regulation box's padding is 8% of its text size. The box is as tall as that size
         // plus the padding twice.
         var radius = 0.08f * box ;
         var height = box + 2f * radius ;
         var band = Mathf.Max( height , FooterSize ) ;
         // The band is the taller of the box and the footer text. Its half height is taken from
         // the centre line to give top, which the footer text and the box are then both centred
         // on.
         var top = baseline - band / 2f ;

         var metrics = CardFonts.MetricsOf( CardTypeface.Footer ) ;
         // The footer text's baseline: an em box of FooterSize centred on top, with the font's
         // line height centred inside it.
         var butt = top - FooterSize / 2f + ((1f - metrics.Height) / 2f + metrics.Ascent) * FooterSize ;

         var credit = $"Art by {metadata.Artist}" ;
         var creditSource = new List<Span> { new Span( credit , CardTypeface.Footer , CardInk.Regular ) } ;
         var creditSet = face.Setter.Set( creditSource , FooterSize , float.MaxValue , float.MaxValue ) ;
         face.Place( creditSet , CardElement.Footer , 0 , left , butt , FooterSize , White , null , 0f , false , 1f ) ;

         // The right-hand text ends at anchor. Without a regulation it ends at the right edge.
         // With one, it ends a small gap before the box.
         var anchor = right ;

         if ( !string.IsNullOrEmpty( metadata.Regulation ) )
            {
            var labelSource = new List<Span>
                              {
                                 new Span(
                                    metadata.Regulation ,
                                    CardTypeface.Regulation ,
                                    CardInk.Regular ) ,
                              } ;
            var labelSet = face.Setter.Set( labelSource , box , float.MaxValue , float.MaxValue ) ;
            // The box is as wide as the label plus 0.2 em of space on each side and the padding,
            // converted to card width. It is aligned to the right edge.
            var boxWidth = (labelSet.LineWidth( 0 ) + 0.4f * box + 2f * radius) * WPerH ;
            var boxLeft = right - boxWidth ;
            var boxTop = top - height / 2f ;

            face.Layers.Add(
               new CardLayer(
                  CardLayerKind.RegulationBox ,
                  null ,
                  new Rect( boxLeft , boxTop , boxWidth , height ) ,
                  CardBlend.Normal ,
                  1f ,
                  Black ,
                  White ,
                  radius ,
                  0.25f * box ) ) ;

            var labelMetrics = CardFonts.MetricsOf( CardTypeface.Regulation ) ;
            // Centres the label's line height inside the box's inner height, the same way the
            // footer text is centred.
            var labelTop = boxTop + radius
                                  + ((1f - labelMetrics.Height) / 2f + labelMetrics.Ascent) * box ;

            face.Place(
               labelSet ,
               CardElement.Regulation ,
               0 ,
               boxLeft + (radius + 0.2f * box) * WPerH ,
               labelTop ,
               box ,
               White ,
               null ,
               0f ,
               false ,
               1f ) ;

            face.Areas[ (CardElement.Regulation, 0) ] = new Rect( boxLeft , boxTop , boxWidth , height ) ;

            anchor = boxLeft - 0.01355889f ;
            }

         var trailing = new List<Span> { new Span( metadata.Rarity , CardTypeface.Footer , CardInk.Regular ) } ;

         // The edition is printed in front of the rarity unless it is empty or "Unlimited".
         if (!string.IsNullOrEmpty( metadata.Edition ) && metadata.Edition != "Unlimited")
            {
            trailing.Insert( 0 , new Span( $"{metadata.Edition} Edition • " , CardTypeface.Footer , CardInk.Regular ) ) ;
            }

         // The set code and serial always follow the rarity, each after a dot separator.
         trailing.Add( new Span( $" • {metadata.SetCode} • {metadata.Serial}" , CardTypeface.Footer , CardInk.Regular ) ) ;

         var trailingSet = face.Setter.Set(
                              trailing ,
                              FooterSize ,
                              float.MaxValue ,
                              float.MaxValue ) ;

         // The whole trailing line ends at anchor, so its left edge moves with the text's width.
         var trailingLeft = anchor - trailingSet.LineWidth( 0 ) * WPerH ;

         // Where the rarity's characters begin in the trailing text. Three spans mean the edition
         // comes first. For example, an edition "First" adds "First Edition • ", 16 characters, so
         // a rarity "UR" covers indices 16 and 17.
         var rarityFrom = trailing.Count == 3 ? trailing[ 0 ].Text.Length : 0 ;
         // The fill and halo callbacks compare each placed glyph's Index with the rarity's
         // character range. Only those glyphs take the rarity colour, and the stroked rarities add
         // a white halo of the given width.
         face.Place(
            trailingSet ,
            CardElement.Footer ,
            1 ,
            trailingLeft ,
            butt ,
            FooterSize ,
            White ,
            null ,
            0f ,
            false ,
            1f ,
            0f ,
            0 ,
            index => index >= rarityFrom && index < rarityFrom + metadata.Rarity.Length
               ? RarityColour( metadata.Rarity )
               : White ,
            index => index >= rarityFrom && index < rarityFrom + metadata.Rarity.Length && RarityStroked( metadata.Rarity )
               ? White
               : (Color?)null ,
            0.0005810953f ) ;

         // Area 0, the credit, runs from the left edge to just before the trailing text. Area 1
         // overlaps it and reaches the anchor. Both are 0.04 tall and centred on top.
         face.Areas[ (CardElement.Footer, 0) ] = Rect.MinMaxRect( left - 0.01f , top - 0.02f , trailingLeft - 0.002f , top + 0.02f ) ;
         face.Areas[ (CardElement.Footer, 1) ] = Rect.MinMaxRect( left - 0.01f , top - 0.02f , anchor + 0.0001f , top + 0.02f ) ;
         }

      /// <summary>
      /// The ink a printing's rarity is printed in.
      /// </summary>
      public static Color RarityColour ( string rarity )
         => rarity switch
            {
            "U" => new Color32( 211 , 211 , 211 , 255 ) ,
            "R" => new Color32( 156 , 163 , 175 , 255 ) ,
            "UR" or "SUR" => Gold ,
            "XR" or "SXR" => new Color32( 239 , 68 , 68 , 255 ) ,
            "MR" => new Color32( 25 , 25 , 112 , 255 ) ,
            _ => White
            } ;

      /// <summary>
      /// Whether an edition's rarity is given a stroke as well as a fill.
      /// </summary>
      private static bool RarityStroked ( string rarity )
         => rarity is "SUR" or "SXR" or "MR" ;

      /// <summary>
      /// A card word in the given language, or the English when it has no translation.
      /// </summary>
      private static string Translated ( string english , GameLanguage language )
         {
         // English is returned as given. A missing translation falls back to the English word.
         if (language == GameLanguage.English || !Narration.CardWords( language ).TryGetValue( english , out var translated ))
            {
            return english ;
            }

         return translated ;
         }

      /// <summary>
      /// Text upper-cased by the language's own rules, with the sharp s spelled out.
      /// </summary>
      public static string Upper ( string text , GameLanguage language )
         {
         CultureInfo culture ;
         try
            {
            // Uses the culture named by the language's code. A code that .NET does not recognise
            // falls back to invariant rules.
            culture = CultureInfo.GetCultureInfo( Narration.Code( language ) ) ;
            }
         catch (CultureNotFoundException)
            {
            culture = CultureInfo.InvariantCulture ;
            }

         // After the culture's upper-casing, any remaining lower-case sharp s is spelled out, so
         // "Straße" becomes "STRASSE".
         return text.ToUpper( culture ).Replace( "ß" , "SS" ) ;
         }

      /// <summary>
      /// The card being laid out: its layers, its placed glyphs and lines, and its areas.
      /// </summary>
      private sealed class Face
         {
         /// <summary>
         /// Each face has one setter, created for the layout's language and shared by every Set*
         /// step.
         /// </summary>
         public readonly TextSetter Setter ;
         public readonly List<CardLayer> Layers = new List<CardLayer>( ) ;
         public readonly List<CardGlyph> Glyphs = new List<CardGlyph>( ) ;
         public readonly List<CardTextLine> Lines = new List<CardTextLine>( ) ;
         /// <summary>
         /// Characters the setter could not place, each labelled with its element and index.
         /// </summary>
         public readonly List<string> Missing = new List<string>( ) ;
         /// <summary>
         /// Keyed by element and index, so a later step writing the same key would replace the
         /// earlier area.
         /// </summary>
         public readonly Dictionary<(CardElement, int), Rect> Areas = new Dictionary<(CardElement, int), Rect>( ) ;
         public float NameXScale = 1f ;
         public float TypeLineXScale = 1f ;

         public Face ( GameLanguage language )
            {
            Setter = new TextSetter( language ) ;
            }

         /// <summary>
         /// Places a set text's glyphs and lines, line by line from the given baseline.
         /// </summary>
         public void Place (
            Setting set ,
            CardElement element ,
            int index ,
            float left ,
            float baseline ,
            float size ,
            Color fill ,
            Color? halo ,
            float haloWidth ,
            bool shadow ,
            float xScale ,
            float indent = 0f ,
            int firstLine = 0 ,
            Func<int, Color> fillOf = null ,
            Func<int, Color?> haloOf = null ,
            float charHaloWidth = 0f )
            {
            // The distance between baselines, in card-height units. Line n's baseline is the given
            // baseline plus n pitches.
            var pitch = set.Pitch ;

            foreach (var missing in set.Missing)
               {
               Missing.Add( $"{element}[{index}]: {missing}" ) ;
               }

            for (var line = 0 ; line < set.LineCount ; line++)
               {
               var lineBaseline = baseline + line * pitch ;
               // The indent applies only to the first line. Wrapped lines start at left.
               var lineLeft = left + (line == 0 ? indent : 0f) ;
               var text = new StringBuilder( ) ;
               var inks = new List<CardInk>( ) ;

               foreach (var placed in set.LineGlyphs( line ))
                  {
                  text.Append( placed.Character ) ;
                  // One ink is added for each UTF-16 character, so the inks list stays as long as
                  // the line's text, even for a character made of two.
                  for (var c = 0 ; c < placed.Character.Length ; c++)
                     {
                     inks.Add( placed.Ink ) ;
                     }

                  // A character without a glyph is still kept in the line's text but produces no
                  // placed glyph.
                  if (placed.Glyph == null)
                     {
                     continue ;
                     }

                  // Converts the font's units to card-height units, so the glyph's metrics can be
                  // scaled by the text size.
                  var scale = size / placed.Font.faceInfo.pointSize ;
                  var metrics = placed.Glyph.metrics ;
                  // The pen position, shift and bearing are in height units. They are multiplied
                  // by WPerH to become a width fraction and by xScale for squeezed names and type
                  // lines.
                  var x = lineLeft + (placed.X + placed.Shift + metrics.horizontalBearingX * scale) * WPerH * xScale ;
                  // The bearing runs up from the baseline, so subtracting it gives the glyph's top
                  // edge.
                  var y = lineBaseline - metrics.horizontalBearingY * scale ;
                  var bounds = new Rect( x , y , metrics.width * scale * WPerH * xScale , metrics.height * scale ) ;
                  var glyphFill = fillOf != null ? fillOf( placed.Index ) : fill ;
                  var glyphHalo = haloOf != null ? haloOf( placed.Index ) : halo ;
                  // A glyph whose halo came from a halo callback uses the per-character width.
                  // Every other glyph uses the common halo width.
                  var glyphHaloWidth = haloOf != null && glyphHalo.HasValue ? charHaloWidth : haloWidth ;

                  Glyphs.Add(
                     new CardGlyph(
                        element , index , firstLine + line , placed.Font , placed.Unicode , placed.Glyph.index ,
                        bounds , lineBaseline , placed.Ink , glyphFill , glyphHalo , glyphHaloWidth , shadow ) ) ;
                  }

               // Trailing spaces and no-break spaces are trimmed from the recorded text. The inks
               // list keeps its full length.
               Lines.Add( new CardTextLine( element , index , firstLine + line , text.ToString( ).TrimEnd( ' ' , '\u00A0' ) , inks ) ) ;
               }
            }

         /// <summary>
         /// A bullet centred in the indent before an effect's bulleted paragraph.
         /// </summary>
         public void Bullet ( int index , int line , float left , float baseline , float size , Color fill , Color halo )
            {
            var source = new List<Span> { new Span( "•" , CardTypeface.Text , CardInk.Regular ) } ;
            // The bullet's glyphs always take the regular body face and ink, however the paragraph
            // is styled.
            var set = Setter.Set( source , size , float.MaxValue , float.MaxValue ) ;

            foreach (var placed in set.LineGlyphs( 0 ))
               {
               if (placed.Glyph == null)
                  {
                  continue ;
                  }

               var scale = size / placed.Font.faceInfo.pointSize ;
               var metrics = placed.Glyph.metrics ;
               var width = set.LineWidth( 0 ) * WPerH ;
               // Centres the bullet in the 1.2 em indent that SetEffects cuts, then adds the
               // glyph's own bearing.
               var x = left + (1.2f * size * WPerH - width) / 2f + metrics.horizontalBearingX * scale * WPerH ;
               var bounds = new Rect( x , baseline - metrics.horizontalBearingY * scale , metrics.width * scale * WPerH , metrics.height * scale ) ;

               Glyphs.Add(
                  new CardGlyph(
                     CardElement.Effect , index , line , placed.Font , placed.Unicode , placed.Glyph.index ,
                     bounds , baseline , CardInk.Regular , fill , halo , Y( 0.5f ) , false ) ) ;
               }
            }
         }
      }
   }
