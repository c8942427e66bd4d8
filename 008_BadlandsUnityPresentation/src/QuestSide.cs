using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.Client.Wire;
namespace Badlands.Unity.Presentation {
	/// <summary>One player's quest plate.</summary>
	public sealed class QuestSide {
		readonly QuestTracker tracker;
		readonly VisualElement corner;
		readonly VisualElement head;
		readonly VisualElement body;
		readonly VisualElement rowsHost;
		readonly VisualElement rewardRow;
		readonly List<QuestRow> rows = new List<QuestRow>();

		/// <summary>What the count reads now. Set to the shown value the moment the plate is printed, so a quest already under way at first sight does not pop for things nobody saw happen.</summary>
		int[] progress = new int[0];

		/// <summary>The targets of the quest now shown.</summary>
		int[] targets = new int[0];

		/// <summary>When each objective last rolled, so its count can be lit and eased in; NaN when it is at rest.</summary>
		double[] rolledAt = new double[0];

		CardDefinitionId? definition;
		int completedTurn;

		/// <summary>When the fly-in started; NaN when none is running.</summary>
		double startedAt = double.NaN;

		/// <summary>When the seal lands, after the last roll's stagger; NaN when none is pending.</summary>
		double sealAt = double.NaN;

		/// <summary>When the plate began to melt away; NaN when it is not leaving.</summary>
		double endingAt = double.NaN;

		/// <summary>Whether the reward pays into the reserve, whether that payment is still to be seen, and the reserve read before and at completion.</summary>
		bool rewardsReserve;
		bool rewardOwed;
		int reserveWas;
		int reserveBefore;

		/// <summary>Whether the badge may be pressed.</summary>
		bool pressable = true;

		/// <summary>The name of the player the plate belongs to, for its title.</summary>
		string who = string.Empty;

		/// <summary>The quest is folded away because <i>the player</i> folded it, rather than being squeezed.</summary>
		public bool Folded { get; private set; }

		/// <summary>Whether the plate is folded away to make room.</summary>
		public bool Squeezed { get; private set; }

		/// <summary>Whether the plate is folded for either reason.</summary>
		public bool Collapsed => Folded || Squeezed;

		/// <summary>Whether a quest is on the plate.</summary>
		public bool Shown => definition.HasValue;


		/// <summary>The plate's measured height while it was open; NaN until it has been measured.</summary>
		internal float FullHeight { get; private set; } = float.NaN;
		public bool IsNear { get; }
		public QuestBadge Badge { get; }
		public VisualElement Plate { get; }
		public Label Title { get; }
		public Label Counts { get; }
		public Label Name { get; }
		public Label RewardWord { get; }
		public Label RewardText { get; }
		public QuestMark Chevron { get; }
		internal QuestSide(QuestTracker tracker, bool near, VisualElement corner, VisualElement avatar) {
			this.tracker = tracker;
			this.corner = corner;
			IsNear = near;
			Badge = new QuestBadge {
				name = near ? "near-quest-badge" : "far-quest-badge",
				pickingMode = PickingMode.Ignore
			};
			Badge.AddToClassList("duel-quest-badge");
			Badge.style.display = DisplayStyle.None;
			// The click is stopped here so that pressing the badge does not also reach the avatar
			// it sits on.
			Badge.RegisterCallback<ClickEvent>(evt => { Toggle(); evt.StopPropagation(); });
			if (avatar != null)
				avatar.Add(Badge);
			Plate = new VisualElement {
				name = near ? "near-quest" : "far-quest",
				pickingMode = PickingMode.Position
			};
			Plate.AddToClassList("duel-quest");
			Plate.AddToClassList(near ? "duel-quest--near" : "duel-quest--far");
			Plate.style.display = DisplayStyle.None;
			Plate.generateVisualContent += Ornament;
			head = new VisualElement {pickingMode = PickingMode.Ignore};
			head.AddToClassList("duel-quest__head");
			var bar = new VisualElement {pickingMode = PickingMode.Ignore};
			bar.AddToClassList("duel-quest__bar");
			Title = new Label {pickingMode = PickingMode.Ignore};
			Title.AddToClassList("t-name");
			Title.AddToClassList("duel-quest__title");
			Counts = new Label {pickingMode = PickingMode.Ignore};
			Counts.AddToClassList("t-numeral");
			Counts.AddToClassList("duel-quest__counts");
			head.Add(bar);
			head.Add(Title);
			head.Add(Counts);
			Plate.Add(head);
			body = new VisualElement {pickingMode = PickingMode.Ignore};
			body.AddToClassList("duel-quest__body");
			Name = new Label {pickingMode = PickingMode.Ignore};
			Name.AddToClassList("t-display");
			Name.AddToClassList("duel-quest__name");
			body.Add(Name);
			rowsHost = new VisualElement {pickingMode = PickingMode.Ignore};
			rowsHost.AddToClassList("duel-quest__rows");
			body.Add(rowsHost);
			rewardRow = new VisualElement {pickingMode = PickingMode.Ignore};
			rewardRow.AddToClassList("duel-quest__reward");
			RewardWord = new Label {pickingMode = PickingMode.Ignore};
			RewardWord.AddToClassList("t-display");
			RewardWord.AddToClassList("duel-quest__reward-word");
			RewardText = new Label {pickingMode = PickingMode.Ignore};
			RewardText.AddToClassList("t-body");
			RewardText.AddToClassList("duel-quest__reward-text");
			rewardRow.Add(RewardWord);
			rewardRow.Add(RewardText);
			body.Add(rewardRow);
			Plate.Add(body);
			Chevron = new QuestMark(QuestMark.Kind.Chevron) {
				name = near ? "near-quest-fold" : "far-quest-fold"
			};
			Chevron.AddToClassList("duel-quest__chevron");
			Chevron.RegisterCallback<ClickEvent>(evt => { Toggle(); evt.StopPropagation(); });
			Plate.Add(Chevron);
		}
		/// <summary>Every row built so far, one per objective; rows past the current quest's count are hidden.</summary>
		public IReadOnlyList<QuestRow> Rows => rows;

		/// <summary>Whether the plate is open, not merely whether it is there.</summary>
		public bool Open => Shown && !Collapsed;

		public bool Complete { get; private set; }
		public IReadOnlyList<int> Progress => progress;
		public IReadOnlyList<int> Targets => targets;

		/// <summary>Folds the plate away or brings it back by hand.</summary>
		public void Toggle() {
			// Opening by hand clears both the fold and the squeeze and records this plate as the
			// one the player opened; folding sets only the hand fold, so a squeeze already in
			// place stays.
			if (Collapsed) {
				Folded = false;
				Squeezed = false;
				tracker.OpenedByHand = this;
			} else {
				Folded = true;
				if (ReferenceEquals(tracker.OpenedByHand, this))
					tracker.OpenedByHand = null;
			}
			Plate.EnableInClassList("duel-quest--folded", Collapsed);
			Plate.MarkDirtyRepaint();
		}

		/// <summary>Folds the plate away or brings it back to make room for something else.</summary>
		internal void Squeeze(bool squeezed) {
			if (Squeezed == squeezed)
				return;
			Squeezed = squeezed;
			Plate.EnableInClassList("duel-quest--folded", Collapsed);
			Plate.MarkDirtyRepaint();
		}

		/// <summary>Keeps <see cref="FullHeight"/> at the plate's height while it is open, read back from the layout.</summary>
		internal void Measure() {
			float height = Plate.worldBound.height;
			// Only an open plate with a real laid-out height is recorded, so a folded or hidden
			// plate never overwrites the last full height.
			if (Open && !float.IsNaN(height) && height > 0)
				FullHeight = height;
		}

		/// <param name="can">Whether the badge may be pressed.</param>
		internal void Pressable(bool can) {
			pressable = can;
			Picked();
		}

		internal void Read(QuestView quest, PlayerId player, int turn, int reserve, Func<CardDefinitionId, CatalogueEntry> printing,
			Func<PlayerId, string> named, bool silent) {
			who = named == null ? player.ToString() : named(player);
			// Beats play only on a read that is neither silent nor untimed.
			bool animate = !silent && tracker.Timing;
			if (quest != null) {
				var now = quest.Progress ?? new int[0];
				// A quest that differs in card, in objective count, or follows a completed one is
				// printed anew; only the same unfinished quest with the same number of objectives
				// counts as progress, which keeps Progressed's indexing within both arrays.
				if (!Shown || Complete || !definition.Value.Equals(quest.DefinitionId) || now.Count != progress.Length)
					Start(quest.DefinitionId, now, printing, animate);
				else
					Progressed(now, animate);
			} else if (silent) {
				Hide();
			} else if (Shown && !Complete) {
				Completed(turn, animate);
			} else if (Shown && turn != completedTurn && double.IsNaN(endingAt)) {
				// The quest is no longer up: the plate melts away, or goes at once when nothing animates.
				if (animate)
					endingAt = tracker.Clock;
				else
					Hide();
			}
			// The reward is shown only once the reserve actually rises past its value at
			// completion; a read where it has not yet risen leaves it owed for a later read. With
			// 3 before and 5 now, a rise of 2 is announced, timed to the seal if one is still
			// pending.
			if (Shown && Complete && rewardOwed && reserve > reserveBefore) {
				rewardOwed = false;
				if (animate)
					tracker.Rewarded(player, reserve - reserveBefore, double.IsNaN(sealAt) ? tracker.Clock : sealAt);
			}
			// Kept on every read so that Completed can take the reserve as it stood just before
			// the quest closed.
			reserveWas = reserve;
			if (Shown)
				Titled();
		}

		internal void Hide() {
			definition = null;
			Complete = false;
			Folded = false;
			Squeezed = false;
			FullHeight = float.NaN;
			if (ReferenceEquals(tracker.OpenedByHand, this))
				tracker.OpenedByHand = null;
			rewardOwed = false;
			startedAt = double.NaN;
			sealAt = double.NaN;
			endingAt = double.NaN;
			progress = new int[0];
			targets = new int[0];
			rolledAt = new double[0];
			Badge.Sealed = false;
			Badge.Fractions = new float[0];
			Badge.style.display = DisplayStyle.None;
			Badge.style.scale = StyleKeyword.Null;
			Plate.style.display = DisplayStyle.None;
			Plate.style.opacity = StyleKeyword.Null;
			Plate.style.translate = StyleKeyword.Null;
			Plate.RemoveFromClassList("duel-quest--complete");
			Plate.RemoveFromClassList("duel-quest--folded");
			rewardRow.RemoveFromClassList("duel-quest__reward--lit");
			if (corner != null)
				corner.RemoveFromClassList("duel-corner--questing");
			Picked();
		}
		/// <summary>Prints the quest: its name, one row per objective and the reward, and starts the fly-in when it animates.</summary>
		void Start(CardDefinitionId id, IReadOnlyList<int> now, Func<CardDefinitionId, CatalogueEntry> printing, bool animate) {
			// Clears every piece of state from the previous quest first, so nothing carries over
			// between quests; Hide also drops the player's fold.
			Hide();
			definition = id;
			var card = printing == null ? null : printing(id);
			var text = card == null ? null : card.RulesText;
			var words = QuestText.Of(text, text == null ? null : Narration.CardText(text), now.Count);
			Name.text = card == null ? string.Empty : Narration.Card(card.Name);
			targets = words.Targets;
			progress = Copy(now);
			rolledAt = new double[now.Count];
			for (int i = 0; i < rolledAt.Length; i++)
				rolledAt[i] = double.NaN;
			// Rows are built and filled regardless of whether this start animates.
			while (rows.Count < now.Count) {
				var row = new QuestRow();
				rows.Add(row);
				rowsHost.Add(row.Root);
			}
			for (int i = 0; i < rows.Count; i++) {
				rows[i].Root.style.display = i < now.Count ? DisplayStyle.Flex : DisplayStyle.None;
				if (i < now.Count)
					rows[i].Objective.text = words.Objectives[i];
			}
			RewardWord.text = QuestTracker.Upper(Narration.Say(Phrase.QuestReward));
			RewardText.text = words.Reward;
			rewardRow.style.display = string.IsNullOrEmpty(words.Reward) ? DisplayStyle.None : DisplayStyle.Flex;
			rewardsReserve = words.RewardsReserve;
			Badge.style.display = DisplayStyle.Flex;
			Plate.style.display = DisplayStyle.Flex;
			if (corner != null)
				corner.AddToClassList("duel-corner--questing");
			if (animate) {
				startedAt = tracker.Clock;
				Animate(tracker.Clock);
			}
			Picked();
			Drawn();
		}
		/// <summary>Counts that went up are popped, one after another, and the read is set to the shown one, so each rise is seen once.</summary>
		void Progressed(IReadOnlyList<int> now, bool animate) {
			int staggered = 0;
			for (int i = 0; i < progress.Length; i++) {
				var from = progress[i];
				if (now[i] > from && animate) {
					// Only the rise that crosses the target counts as completing it; a count that
					// was already met and rises further pops without that flag.
					bool complete = now[i] >= targets[i] && from < targets[i];
					tracker.PopFrom(this, now[i] - from, complete, staggered * QuestTracker.Stagger);
					// The row's light starts with its own pop, so the pops and lit rows run in
					// order 0.12s apart: the first rise at 0, the second at 0.12 and so on.
					rolledAt[i] = tracker.Clock + staggered * QuestTracker.Stagger;
					staggered++;
				}
			}
			// Taking the new counts even when nothing animates means a rise made silently is never
			// popped later.
			progress = Copy(now);
			Drawn();
		}

		/// <summary>The win: the badge fills the rest of the way, settles, and then seals.</summary>
		void Completed(int turn, bool animate) {
			// Objectives not yet met are rolled up to their targets.
			int staggered = 0;
			for (int i = 0; i < progress.Length; i++) {
				if (progress[i] >= targets[i])
					continue;
				if (animate) {
					tracker.PopFrom(this, targets[i] - progress[i], true, staggered * QuestTracker.Stagger);
					rolledAt[i] = tracker.Clock + staggered * QuestTracker.Stagger;
				}
				progress[i] = targets[i];
				staggered++;
			}
			Complete = true;
			completedTurn = turn;
			rewardOwed = rewardsReserve;
			reserveBefore = reserveWas;
			if (animate) {
				// The seal waits out the last roll's stagger before it closes the ring.
				sealAt = tracker.Clock + System.Math.Max(0, staggered - 1) * QuestTracker.Stagger + QuestTracker.SealDelay;
			} else
				Sealed();
			Drawn();
		}
		void Sealed() {
			sealAt = double.NaN;
			Badge.Sealed = true;
			Plate.AddToClassList("duel-quest--complete");
			rewardRow.AddToClassList("duel-quest__reward--lit");
			Titled();
			Plate.MarkDirtyRepaint();
		}

		void Titled() {
			// The title turns to the completed phrase only once the seal has landed, not at the
			// moment the quest completes, so it changes along with the badge.
			Title.text = Complete && Badge.Sealed
				? QuestTracker.Upper(Narration.Say(Phrase.QuestComplete))
				: Narration.Say(Phrase.QuestPlateTitle, "name", who);
		}
		/// <summary>The plate's lifecycle: the fly-in, the seal, each objective's own roll, and the melt away once the quest is gone.</summary>
		internal void Animate(double now) {
			if (!Shown)
				return;
			if (!double.IsNaN(startedAt)) {
				// The fly-in lasts 0.3s. The badge grows to 1.15 over the first 60% and settles
				// back to 1 over the rest; the plate fades in and drops 8px into place.
				float t = (float) ((now - startedAt) / QuestTracker.StartSeconds);
				if (t >= 1f) {
					startedAt = double.NaN;
					Badge.style.scale = StyleKeyword.Null;
					Plate.style.opacity = StyleKeyword.Null;
					Plate.style.translate = StyleKeyword.Null;
				} else {
					t = Mathf.Clamp01(t);
					// The overshoot is what gives it the weight: it lands a little heavy and settles, which a straight ease does not.
					float size = t < 0.6f ? Mathf.Lerp(0f, 1.15f, t / 0.6f)
						: Mathf.Lerp(1.15f, 1f, (t - 0.6f) / 0.4f);
					Badge.style.scale = new Scale(new Vector2(size, size));
					Plate.style.opacity = (StyleFloat) t;
					Plate.style.translate = new Translate(0, new Length((1f - t) * -8f));
				}
			}

			if (!double.IsNaN(sealAt) && now >= sealAt)
				Sealed();

			// Each objective's own roll: its row is lit and its count eases in from above.
			for (int i = 0; i < rows.Count && i < rolledAt.Length; i++) {
				var row = rows[i];
				double age = now - rolledAt[i];
				// A NaN start means the row is at rest; it is reset to plain on every frame either
				// way. A roll lasts 0.7s in all, and a roll whose staggered start is still ahead
				// is left untouched until then.
				if (double.IsNaN(age) || age >= 0.7) {
					rolledAt[i] = double.NaN;
					row.Root.RemoveFromClassList("duel-quest__row--lit");
					row.Count.style.translate = StyleKeyword.Null;
					row.Count.style.opacity = StyleKeyword.Null;
				} else if (age >= 0) {
					row.Root.AddToClassList("duel-quest__row--lit");
					// The count eases in over its first 0.25s, moving 6px down to rest and fading
					// in, while the row stays lit for the full 0.7s.
					float u = (float) System.Math.Min(1d, age / QuestTracker.RollSeconds);
					row.Count.style.translate = new Translate(0, new Length((1f - u) * -6f));
					row.Count.style.opacity = u;
				}
			}

			if (!double.IsNaN(endingAt)) {
				// The melt also takes 0.3s, shrinking the badge to nothing and lifting the plate
				// 8px as it fades; at the end the plate is hidden and the method stops.
				float t = (float) ((now - endingAt) / QuestTracker.EndSeconds);
				if (t >= 1f) {
					Hide();
					return;
				}
				t = Mathf.Clamp01(t);
				Badge.style.scale = new Scale(new Vector2(1f - t, 1f - t));
				Plate.style.opacity = 1f - t;
				Plate.style.translate = new Translate(0, new Length(t * -8f));
			}
		}
		void Drawn() {
			var fractions = new float[progress.Length];
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < progress.Length; i++) {
				// A target of zero or less is read as 1 so the fraction never divides by zero;
				// counts above the target are shown capped, so 5 against 3 reads 3/3.
				int target = System.Math.Max(1, targets[i]);
				int count = System.Math.Min(progress[i], target);
				fractions[i] = (float) count / target;
				bool met = progress[i] >= target;
				var row = rows[i];
				// Invariant culture keeps the numerals in the same digits whatever the device's
				// locale.
				row.Count.text = count.ToString(System.Globalization.CultureInfo.InvariantCulture)
					+ "/" + target.ToString(System.Globalization.CultureInfo.InvariantCulture);
				row.Root.EnableInClassList("duel-quest__row--met", met);
				row.Check.style.visibility = met ? Visibility.Visible : Visibility.Hidden;
				if (i > 0)
					sb.Append(" · ");
				// The head shows every count joined, as in 2/3 · 1/1.
				sb.Append(row.Count.text);
			}
			Counts.text = sb.ToString();
			Badge.Fractions = fractions;
		}
		/// <summary>The badge can be pressed only while a quest is shown and pressing is allowed.</summary>
		void Picked() {
			// Rechecked whenever the quest appears or leaves, and whenever pressing is allowed or
			// barred.
			Badge.pickingMode = Shown && pressable ? PickingMode.Position : PickingMode.Ignore;
		}

		/// <summary>Two hairlines, at the plate's top and bottom, each with a diamond at its middle.</summary>
		void Ornament(MeshGenerationContext context) {
			var rect = new Rect(0, 0, Plate.layout.width, Plate.layout.height);
			// Nothing is drawn before the first layout or while the plate is folded.
			if (float.IsNaN(rect.width) || rect.width <= 0 || Collapsed)
				return;
			var painter = context.painter2D;
			var hairline = Complete && Badge.Sealed ? QuestTracker.Gold : QuestTracker.Hairline;
			// Each hairline sits 7px inside the plate's edge and spans its middle 76%, with a
			// 3.2px diamond at its centre; it turns gold once the quest is sealed.
			foreach (float y in new[] { 7, rect.height - 7 }) {
				painter.strokeColor = new Color(hairline.r, hairline.g, hairline.b, .85f);
				painter.lineWidth = .9f;
				painter.BeginPath();
				painter.MoveTo(new Vector2(rect.width * .12f, y));
				painter.LineTo(new Vector2(rect.width * .88f, y));
				painter.Stroke();
				float x = rect.width / 2;
				painter.fillColor = QuestTracker.Gold;
				painter.BeginPath();
				painter.MoveTo(new Vector2(x, y - 3.2f));
				painter.LineTo(new Vector2(x + 3.2f, y));
				painter.LineTo(new Vector2(x, y + 3.2f));
				painter.LineTo(new Vector2(x - 3.2f, y));
				painter.ClosePath();
				painter.Fill();
			}
		}

		static int[] Copy(IReadOnlyList<int> from) {
			var to = new int[from.Count];
			for (int i = 0; i < to.Length; i++)
				to[i] = from[i];
			return to;
		}
	}

	/// <summary>One objective on the plate: what is asked, how far along, and the mark it earns when it is met.</summary>
	public sealed class QuestRow {
		internal QuestRow() {
			Root = new VisualElement {pickingMode = PickingMode.Ignore};
			Root.AddToClassList("duel-quest__row");
			Objective = new Label {pickingMode = PickingMode.Ignore};
			Objective.AddToClassList("t-body");
			Objective.AddToClassList("duel-quest__objective");
			Count = new Label {pickingMode = PickingMode.Ignore};
			Count.AddToClassList("t-numeral");
			Count.AddToClassList("duel-quest__count");
			Check = new QuestMark(QuestMark.Kind.Chip) {pickingMode = PickingMode.Ignore};
			Check.AddToClassList("duel-quest__check");
			Root.Add(Objective);
			Root.Add(Count);
			Root.Add(Check);
		}
		public VisualElement Root { get; }
		public Label Objective { get; }
		public Label Count { get; }
		public QuestMark Check { get; }
	}
}
