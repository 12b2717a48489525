/*
 * Picks out the attack motions in each new duel snapshot that have not been returned before. It
 * keeps the current match id and the highest motion id seen so far. Seed only records that high
 * mark and returns nothing, so the first snapshot of a match replays none of its existing history.
 * Observe returns motions with ids above the mark that pass presentation checks. It re-seeds
 * whenever the match id changes.
 */
using System;
using System.Collections.Generic;
using Library.CardDuel;

namespace Client.Scenes.Views;

internal sealed class CardDuelAttackMotionHistory
{
        private string _match;
        private int _lastId;

        public void Clear()
        {
            _match = null;
            _lastId = 0;
        }

        public void Seed(CardDuelStateView state)
        {
            _match = state?.MatchId;
            _lastId = 0;

            if (state?.RecentAttackMotions == null) return;

            foreach (CardDuelAttackMotionView motion in state.RecentAttackMotions)
            {
                if (motion != null)
                    _lastId = Math.Max(_lastId, motion.Id);
            }
        }

        public List<CardDuelAttackMotionView> Observe(CardDuelStateView state)
        {
            var motions = new List<CardDuelAttackMotionView>();
            if (state == null || string.IsNullOrEmpty(state.MatchId))
                return motions;

            if (_match != state.MatchId)
            {
                Seed(state);
                return motions;
            }

            if (state.RecentAttackMotions == null)
                return motions;

            foreach (CardDuelAttackMotionView motion in state.RecentAttackMotions)
            {
                // The mark follows list order. With a mark of 7, the list [6, 7, 8, 9] yields 8
                // and 9 and leaves the mark at 9.
                if (motion == null || motion.Id <= _lastId) continue;

                _lastId = motion.Id;

                // The mark has already moved past this motion, so motions skipped while
                // presentation is disabled are never shown later.
                if (!CardDuelAttackMotionPresentation.Enabled) continue;

                if (CardDuelAttackMotionPresentation.Valid(motion) ||
                    (CardDuelBurnPresentation.Enabled && CardDuelAttackMotionPresentation.ValidEffect(motion)))
                    motions.Add(motion);
            }

            return motions;
        }
}
