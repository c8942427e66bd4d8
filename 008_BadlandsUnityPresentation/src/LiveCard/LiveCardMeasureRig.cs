/*
 * Builds test scenes for comparing the two card paths: Board spawns a centred grid of CardEntity
 * objects under one DuelPresenter, and Tiles adds LiveCardElement tiles to a UI Toolkit root. Both
 * walk the printings with number % printings.Count, so a count larger than the list repeats it.
 * Every card gets the same texture and finish. Card is the per-entity step that Board uses for
 * each grid cell.
 */
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// Instrument, for the width gate only. Takes both paths -- the renderer and the UI Toolkit
    /// element -- off the very records the board is shown from, so one run measures what they draw.
    public static class LiveCardMeasureRig
    {
        /// <summary>
        /// Empty arrays shared by every card built here, so each CardView gets non-null collections
        /// without a fresh allocation per card.
        /// </summary>
        static readonly CardView[] NoCards = new CardView[0];
        static readonly StatusInstance[] NoStatuses = new StatusInstance[0];

        public static DuelPresenter Board(
            IReadOnlyList<CatalogueEntry> printings,
            Texture2D art,
            int count,
            int across,
            Finish finish)
        {
            var host = new GameObject("measure board");
            var presenter = host.AddComponent<DuelPresenter>();
            // Whatever card asks for art, this returns the single texture passed in.
            presenter.LiveArt = _ => art;

            // Ceiling division: count 10 with across 4 gives 3 rows. across must be positive and
            // printings non-empty, or the division and modulo throw.
            var rows = (count + across - 1) / across;
            var columnWidth = presenter.CardWidth * 1.08f;
            var rowHeight = presenter.CardHeight * 1.06f;
            for (var number = 0; number < count; number++)
            {
                var card = Card(presenter, printings[number % printings.Count], number + 1, finish);
                // Parented before positioning, so the position set next is relative to the host.
                card.transform.SetParent(host.transform, false);
                // With across 4 the columns sit at -1.5, -0.5, 0.5 and 1.5 column widths, and
                // number / across is the integer row, counted downward; number 5 of 10 lands at
                // -0.5 columns on the middle of 3 rows (y 0).
                card.transform.localPosition = new Vector3(
                    (number % across - (across - 1) / 2f) * columnWidth,
                    ((rows - 1) / 2f - number / across) * rowHeight, 0);
            }
            return presenter;
        }

        /// The same cards as UI Toolkit tiles, laid out in wrapping rows.
        public static VisualElement Tiles(
            VisualElement root,
            IReadOnlyList<CatalogueEntry> printings,
            Texture2D art,
            int count,
            float width,
            float margin,
            Finish finish)
        {
            var holder = new VisualElement();
            holder.style.flexDirection = FlexDirection.Row;
            holder.style.flexWrap = Wrap.Wrap;
            holder.style.position = Position.Absolute;
            holder.style.left = 0;
            holder.style.top = 0;
            holder.style.right = 0;
            root.Add(holder);

            for (var number = 0; number < count; number++)
            {
                var tile = new LiveCardElement();
                tile.Show(printings[number % printings.Count], art, finish);
                tile.style.width = width;
                // Fixed 5:7 ratio: a width of 100 gives a height of 140.
                tile.style.height = width * 7f / 5f;
                tile.style.marginLeft = margin;
                tile.style.marginTop = margin;
                holder.Add(tile);
            }
            return holder;
        }

        public static CardEntity Card(DuelPresenter presenter, CatalogueEntry printing, int id, Finish finish)
        {
            // Board passes ids from 1 upward, and the id feeds both the object name and
            // CardInstanceId.
            var host = new GameObject(printing.Name + " " + id);
            var entity = host.AddComponent<CardEntity>();
            entity.ReadFacesFrom(presenter);
            entity.Show(
                new CardView
                {
                    Id = new CardInstanceId(id),
                    DefinitionId = printing.Id,
                    Finish = finish,
                    Owner = default,
                    Damage = 0,
                    AttachedEquipment = NoCards,
                    FaceDown = false,
                    TurnSet = default,
                    Statuses = NoStatuses,
                    Effective = new EffectiveView { Name = printing.Name, Subtypes = new Subtype[0], Stats = null, HeldStatuses = NoStatuses },
                },
                printing, null);
            entity.StandsIn(ZoneKind.Army);
            // The model is added only after the entity is shown and placed in the army zone, then
            // linked to it in both directions before the first Repaint.
            var model = host.AddComponent<CardModel>();
            model.Draws(entity, presenter);
            entity.DrawnAs(model);
            model.Repaint();
            return entity;
        }
    }
}
