/*
 * Checks Autocrypt peer state and recipient recommendations. AutocryptPeerState is immutable:
 * ApplyDirect and ApplyGossip return a new state when an observation is newer, and return the same
 * instance when nothing changes. Evaluate looks each recipient up in the Peers table at a given
 * time and rates them one by one. The overall level is the lowest of all the recipients, and the
 * sender's own preference also bears on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MimeKit;
using MimeKit.Cryptography;

using Xunit;

namespace Tests {
	public class AutocryptStateTests
	{
		const string Bob = "bob@example.com";
		static readonly DateTimeOffset T0 = new DateTimeOffset (AutocryptTestKeys.Signed);
		/// <summary>
		/// Two separate key sets for the same address, so a replaced key can be told apart by its
		/// KeyData.
		/// </summary>
		static readonly AutocryptTestKeys KeysA = new AutocryptTestKeys (Bob);
		static readonly AutocryptTestKeys KeysB = new AutocryptTestKeys (Bob);

		[Fact]
		public void ApplyDirectTakesNewerKeysAndMovesLastSeenOn ()
		{
			var empty = new AutocryptPeerState (Bob);
			// The observation's address differs only in case, and it still matches the state's
			// address.
			var first = empty.ApplyDirect (new AutocryptObservation ("Bob@Example.com", T0.AddDays (2), new AutocryptAdvertisement (AutocryptPreference.Mutual, KeysA.KeyData)));

			Assert.Null (empty.DirectKey);
			Assert.Equal (KeysA.KeyData, first.DirectKey.KeyData.ToArray ());
			Assert.Equal (T0.AddDays (2), first.DirectTimestamp);
			Assert.Equal (T0.AddDays (2), first.LastSeen);
			Assert.Equal (AutocryptPreference.Mutual, first.Preference);

			// An older or same-dated advertisement is ignored.
			Assert.Same (first, first.ApplyDirect (new AutocryptObservation (Bob, T0.AddDays (1), new AutocryptAdvertisement (AutocryptPreference.NoPreference, KeysB.KeyData))));
			Assert.Same (first, first.ApplyDirect (new AutocryptObservation (Bob, T0.AddDays (2), new AutocryptAdvertisement (AutocryptPreference.NoPreference, KeysB.KeyData))));

			// A newer message without a key only moves LastSeen on.
			var seen = first.ApplyDirect (new AutocryptObservation (Bob, T0.AddDays (3), null));
			Assert.Equal (T0.AddDays (3), seen.LastSeen);
			Assert.Same (first.DirectKey, seen.DirectKey);
			Assert.Equal (T0.AddDays (2), seen.DirectTimestamp);
			// A keyless observation with the same date as LastSeen changes nothing.
			Assert.Same (seen, seen.ApplyDirect (new AutocryptObservation (Bob, T0.AddDays (3), null)));

			var second = seen.ApplyDirect (new AutocryptObservation (Bob, T0.AddDays (4), new AutocryptAdvertisement (AutocryptPreference.NoPreference, KeysB.KeyData)));
			Assert.Equal (KeysB.KeyData, second.DirectKey.KeyData.ToArray ());
			Assert.Equal (AutocryptPreference.NoPreference, second.Preference);

			// An observation for another address is an argument error, not one that is ignored.
			Assert.Throws<ArgumentException> (() => empty.ApplyDirect (new AutocryptObservation ("carol@example.com", T0, null)));
		}

		[Fact]
		public void ApplyGossipTakesNewerGossipOnly ()
		{
			var state = new AutocryptPeerState (Bob).ApplyGossip (new AutocryptGossip (Bob, KeysA.KeyData), T0.AddDays (2));

			Assert.Equal (KeysA.KeyData, state.GossipKey.KeyData.ToArray ());
			Assert.Equal (T0.AddDays (2), state.GossipTimestamp);
			// Gossip never sets LastSeen.
			Assert.Null (state.LastSeen);
			Assert.Same (state, state.ApplyGossip (new AutocryptGossip (Bob, KeysB.KeyData), T0.AddDays (2)));
			// Gossip with a later date but key data that does not parse is ignored and gives back
			// the same state.
			Assert.Same (state, state.ApplyGossip (new AutocryptGossip (Bob, new byte[] { 1, 2, 3 }), T0.AddDays (3)));
			Assert.Equal (KeysB.KeyData, state.ApplyGossip (new AutocryptGossip (Bob, KeysB.KeyData), T0.AddDays (3)).GossipKey.KeyData.ToArray ());
			Assert.Throws<ArgumentNullException> (() => state.ApplyGossip (null, T0));
			Assert.Throws<ArgumentException> (() => state.ApplyGossip (new AutocryptGossip ("carol@example.com", KeysB.KeyData), T0.AddDays (5)));
		}

		[Fact]
		public void ConstructorChecksItsArguments ()
		{
			var key = KeysA.Key;

			// The positional arguments run as address, last-seen time, direct key, direct
			// timestamp and preference, as the Peers table uses them. A direct key needs both
			// times, and the last-seen time may not be earlier than the direct timestamp. A gossip
			// timestamp needs a gossip key, a preference needs a direct key, and the address must
			// be a bare address.
			Assert.Throws<ArgumentNullException> (() => new AutocryptPeerState (null));
			Assert.Throws<ArgumentException> (() => new AutocryptPeerState ("Bob <bob@example.com>"));
			Assert.Throws<ArgumentException> (() => new AutocryptPeerState (Bob, T0, directKey: key));
			Assert.Throws<ArgumentException> (() => new AutocryptPeerState (Bob, gossipTimestamp: T0));
			Assert.Throws<ArgumentException> (() => new AutocryptPeerState (Bob, T0.AddDays (-1), key, T0));
			Assert.Throws<ArgumentException> (() => new AutocryptPeerState (Bob, null, key, T0));
			Assert.Throws<ArgumentException> (() => new AutocryptPeerState (Bob, preference: AutocryptPreference.Mutual));
			Assert.Throws<ArgumentOutOfRangeException> (() => new AutocryptPeerState (Bob, T0, key, T0, (AutocryptPreference) 7));
			// The address is trimmed and lowercased.
			Assert.Equal (Bob, new AutocryptPeerState (" Bob@EXAMPLE.com ", T0, key, T0, AutocryptPreference.Mutual).Address);
		}

		/// <summary>
		/// All keys here never expire. At the evaluation time of T0 plus 40 days, "aging" was last
		/// seen 35 days after its key and "stale" 36 days after, so the stale cut-off falls between
		/// those two.
		/// </summary>
		static readonly Dictionary<string, AutocryptPeerState> Peers = new [] {
			new AutocryptPeerState ("direct@example.com", T0, KeysA.Key, T0),
			new AutocryptPeerState ("mutual@example.com", T0, KeysA.Key, T0, AutocryptPreference.Mutual),
			new AutocryptPeerState ("aging@example.com", T0.AddDays (35), KeysA.Key, T0, AutocryptPreference.Mutual),
			new AutocryptPeerState ("stale@example.com", T0.AddDays (36), KeysA.Key, T0, AutocryptPreference.Mutual),
			new AutocryptPeerState ("gossip@example.com", gossipKey: KeysA.Key, gossipTimestamp: T0),
		}.ToDictionary (peer => peer.Address);

		[Theory]
		[InlineData ("Direct", false, AutocryptRecommendationLevel.Available, AutocryptRecommendationReason.DirectKey)]
		[InlineData ("mutual", false, AutocryptRecommendationLevel.Encrypt, AutocryptRecommendationReason.DirectKey | AutocryptRecommendationReason.MutualPreference)]
		[InlineData ("aging", false, AutocryptRecommendationLevel.Encrypt, AutocryptRecommendationReason.DirectKey | AutocryptRecommendationReason.MutualPreference)]
		[InlineData ("stale", false, AutocryptRecommendationLevel.Discourage, AutocryptRecommendationReason.StaleDirectKey)]
		[InlineData ("gossip", false, AutocryptRecommendationLevel.Discourage, AutocryptRecommendationReason.GossipKey)]
		[InlineData ("gossip", true, AutocryptRecommendationLevel.Encrypt, AutocryptRecommendationReason.GossipKey | AutocryptRecommendationReason.EncryptedReply)]
		[InlineData ("stranger", true, AutocryptRecommendationLevel.Disable, AutocryptRecommendationReason.NoUsableKey)]
		public void EvaluateRecommendsPerRecipient (string name, bool encryptedReply, AutocryptRecommendationLevel level, AutocryptRecommendationReason reason)
		{
			// The recipient carries a display name and a mixed-case domain, and the lookup must
			// still find the entry keyed by the lowercase address.
			var recipients = new [] { new MailboxAddress (name, name + "@Example.com") };
			var result = AutocryptRecommendation.Evaluate (AutocryptPreference.Mutual, recipients, Peers, T0.AddDays (40), encryptedReply);
			var recipient = result.Recipients.Single ().Value;

			Assert.Equal (level, result.Level);
			Assert.Equal (level, recipient.Level);
			Assert.Equal (reason, recipient.Reason);
			// A key is handed out for every level except Disable.
			Assert.Equal (level == AutocryptRecommendationLevel.Disable, recipient.Key is null);
		}

		[Fact]
		public void EvaluateKeepsTheLowestLevel ()
		{
			// Level sorts the outcome levels as Disable, then Discourage, then Available, then
			// Encrypt, lowest first, and the result is the lowest over all recipients.
			MailboxAddress[] Recipients (params string[] names) => names.Select (name => MailboxAddress.Parse (name + "@example.com")).ToArray ();
			AutocryptRecommendationLevel Level (AutocryptPreference preference, DateTimeOffset time, params string[] names) =>
				AutocryptRecommendation.Evaluate (preference, Recipients (names), Peers, time, false).Level;

			// A sender with no preference caps the result at Available, even when every recipient
			// is mutual.
			Assert.Equal (AutocryptRecommendationLevel.Available, Level (AutocryptPreference.NoPreference, T0, "mutual", "mutual"));
			Assert.Equal (AutocryptRecommendationLevel.Available, Level (AutocryptPreference.Mutual, T0, "mutual", "direct"));
			Assert.Equal (AutocryptRecommendationLevel.Discourage, Level (AutocryptPreference.Mutual, T0, "direct", "gossip", "mutual"));
			Assert.Equal (AutocryptRecommendationLevel.Disable, Level (AutocryptPreference.Mutual, T0, "gossip", "stranger"));
			// With no recipients at all, the result is Disable.
			Assert.Equal (AutocryptRecommendationLevel.Disable, Level (AutocryptPreference.Mutual, T0));
			// Before the keys were signed none is usable.
			Assert.Equal (AutocryptRecommendationLevel.Disable, Level (AutocryptPreference.Mutual, T0.AddSeconds (-1), "mutual"));
		}
	}
}
