/*
 * Holds at most one challenge ID along with its response deadline and a pending flag.
 * BeginInvitation replaces any earlier challenge and clears the flag. TryBeginResponse succeeds at
 * most once per invitation, and only before the deadline; after that, further attempts fail until
 * the state is reset. CompleteIfCurrent and Clear reset all three fields.
 */
using System;

namespace Library.CardDuel
{
    // Tracks one challenge's declaration window and prevents concurrent
    // responses for that challenge.
    public sealed class CardDuelChallengePromptState
    {
        public string ChallengeId { get; private set; } = string.Empty;
        public DateTime Deadline { get; private set; }
        public bool ResponsePending { get; private set; }
        /// <summary>
        /// A null or empty ID means there is no challenge, so BeginInvitation(null, ...) leaves
        /// HasChallenge false and CanRespond always false.
        /// </summary>
        public bool HasChallenge => !string.IsNullOrEmpty(ChallengeId);

        public void BeginInvitation(string challengeId, DateTime deadline)
        {
            ChallengeId = challengeId ?? string.Empty;
            Deadline = deadline;
            ResponsePending = false;
        }

        public bool CanRespond(DateTime now)
        {
            // The deadline is exclusive: a now exactly equal to Deadline already fails.
            return HasChallenge && !ResponsePending && now < Deadline;
        }

        public bool TryBeginResponse(DateTime now, out string challengeId)
        {
            challengeId = string.Empty;
            if (!CanRespond(now))
            {
                return false;
            }

            // The flag is set before returning, so a second call returns false even while the
            // deadline has not passed.
            ResponsePending = true;
            challengeId = ChallengeId;
            return true;
        }

        public bool IsCurrent(string challengeId)
        {
            // The comparison is ordinal and case-sensitive, and it needs a current challenge, so
            // an empty argument never matches.
            return HasChallenge &&
                string.Equals(ChallengeId, challengeId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A completion for any other ID is ignored and returns false, so a late result for an
        /// earlier challenge does not wipe a newer invitation.
        /// </summary>
        public bool CompleteIfCurrent(string challengeId)
        {
            if (!IsCurrent(challengeId))
            {
                return false;
            }

            Clear();
            return true;
        }

        public void Clear()
        {
            ChallengeId = string.Empty;
            Deadline = default(DateTime);
            ResponsePending = false;
        }
    }
}
