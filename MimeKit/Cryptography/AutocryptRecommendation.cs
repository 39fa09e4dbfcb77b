using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using MimeKit.Utils;

namespace MimeKit.Cryptography {
	/// <summary>
	/// Per-address Autocrypt state. The constructor enforces the invariants; Apply methods never
	/// mutate and return either this or a shallow copy.
	/// </summary>
	public sealed class AutocryptPeerState {
		public AutocryptPeerState (string address,
			DateTimeOffset? lastSeen = null,
			AutocryptKey? directKey = null, DateTimeOffset? directTimestamp = null,
			AutocryptPreference preference = AutocryptPreference.NoPreference,
			AutocryptKey? gossipKey = null, DateTimeOffset? gossipTimestamp = null)
		{
			if (address is null)
				throw new ArgumentNullException (nameof (address));

			if (!AutocryptValue.TryCanonicalize (address, out string? canonical))
				throw new ArgumentException ("Expected a single addr-spec.", nameof (address));

			// A key and its timestamp are set together or not at all.
			if ((directKey is null) != !directTimestamp.HasValue)
				throw new ArgumentException ("Expected a direct key and timestamp together.", nameof (directTimestamp));

			if ((gossipKey is null) != !gossipTimestamp.HasValue)
				throw new ArgumentException ("Expected a gossip key and timestamp together.", nameof (gossipTimestamp));

			// With a direct key, LastSeen is always set and never earlier than DirectTimestamp.
			if (directTimestamp.HasValue && (lastSeen is null || lastSeen < directTimestamp.Value))
				throw new ArgumentException ("Last seen cannot precede the direct advertisement.", nameof (lastSeen));

			if (preference != AutocryptPreference.NoPreference && preference != AutocryptPreference.Mutual)
				throw new ArgumentOutOfRangeException (nameof (preference));

			if (directKey is null && preference != AutocryptPreference.NoPreference)
				throw new ArgumentException ("A preference requires a direct advertisement.", nameof (preference));

			Address = canonical;
			LastSeen = lastSeen;
			DirectKey = directKey;
			DirectTimestamp = directTimestamp;
			Preference = preference;
			GossipKey = gossipKey;
			GossipTimestamp = gossipTimestamp;
		}

		/// <summary>
		/// Gets the canonical peer address.
		/// </summary>
		/// <remarks>
		/// This value is the caller's canonicalized addr-spec, not necessarily the header's exact spelling.
		/// </remarks>
		/// <value>The canonical address.</value>
		public string Address {
			get;
		}

		/// <summary>
		/// Gets the last direct encrypted activity.
		/// </summary>
		/// <value>The last-seen timestamp.</value>
		public DateTimeOffset? LastSeen {
			get; private set;
		}

		/// <summary>
		/// Gets the current direct key.
		/// </summary>
		/// <value>The direct key.</value>
		public AutocryptKey? DirectKey {
			get; private set;
		}

		/// <summary>
		/// Gets the effective date of the current direct key.
		/// </summary>
		/// <value>The direct key timestamp.</value>
		public DateTimeOffset? DirectTimestamp {
			get; private set;
		}

		public AutocryptPreference Preference {
			get; private set;
		}

		/// <summary>
		/// Gets the current gossip key.
		/// </summary>
		/// <value>The gossip key.</value>
		public AutocryptKey? GossipKey {
			get; private set;
		}

		/// <summary>
		/// Gets the effective date of the current gossip key.
		/// </summary>
		/// <value>The gossip key timestamp.</value>
		public DateTimeOffset? GossipTimestamp {
			get; private set;
		}

		/// <summary>
		/// Applies a direct advertisement from the peer.
		/// </summary>
		/// <returns>The updated peer state.</returns>
		/// <param name="observation">The observed advertisement.</param>
		public AutocryptPeerState ApplyDirect (AutocryptObservation? observation)
		{
			if (observation is null)
				return this;

			if (observation.Address != Address)
				throw new ArgumentException ("The observation is for a different peer.", nameof (observation));

			var effectiveDate = observation.EffectiveDate;
			// Messages no newer than the current direct key are ignored, so out-of-order mail
			// cannot replace a newer key.
			if (DirectTimestamp is DateTimeOffset timestamp && effectiveDate <= timestamp)
				return this;

			var advertisement = observation.Advertisement;
			AutocryptKey? key = null;
			if (advertisement is not null)
				AutocryptKey.TryParse (advertisement.KeyData, out key);

			// A message without a parsable key only moves LastSeen forward; if it is not newer,
			// nothing changes.
			if (key is null && LastSeen is DateTimeOffset lastSeen && effectiveDate <= lastSeen)
				return this;

			var peer = (AutocryptPeerState) MemberwiseClone ();
			// LastSeen advances on any newer message, including ones without a key, which ages the
			// direct key for the 35-day staleness check.
			if (LastSeen is null || effectiveDate > LastSeen!.Value)
				peer.LastSeen = effectiveDate;

			if (key is not null) {
				peer.DirectKey = key;
				peer.DirectTimestamp = effectiveDate;
				// The preference is replaced only together with a new key.
				peer.Preference = advertisement!.Preference;
			}

			return peer;
		}

		/// <summary>
		/// Applies peer gossip from another participant.
		/// </summary>
		/// <returns>The updated peer state.</returns>
		/// <param name="gossip">The peer gossip advertisement.</param>
		/// <param name="effectiveDate">The effective date from peer's Date header, or observation time.</param>
		public AutocryptPeerState ApplyGossip (AutocryptGossip gossip, DateTimeOffset effectiveDate)
		{
			// Unlike ApplyDirect, a null argument here throws.
			if (gossip is null)
				throw new ArgumentNullException (nameof (gossip));

			if (gossip.Address != Address)
				throw new ArgumentException ("The advertisement is for a different peer.", nameof (gossip));

			// Gossip no newer than the stored gossip, or with an unparsable key, leaves the state
			// unchanged; gossip never touches LastSeen.
			if (GossipTimestamp is DateTimeOffset timestamp && effectiveDate <= timestamp)
				return this;

			if (!AutocryptKey.TryParse (gossip.KeyData, out AutocryptKey? key))
				return this;

			var peer = (AutocryptPeerState) MemberwiseClone ();
			peer.GossipTimestamp = effectiveDate;
			peer.GossipKey = key;
			return peer;
		}
	}

	public sealed class AutocryptRecipientRecommendation {
		internal AutocryptRecipientRecommendation (AutocryptRecommendationLevel level,
			AutocryptRecommendationReason reason, AutocryptKey? key)
		{
			Level = level;
			Reason = reason;
			Key = key;
		}

		/// <summary>
		/// Gets the usage level.
		/// </summary>
		/// <value>The level.</value>
		public AutocryptRecommendationLevel Level {
			get;
		}

		/// <summary>
		/// Gets the result reasons.
		/// </summary>
		/// <value>The reasons.</value>
		public AutocryptRecommendationReason Reason {
			get;
		}

		/// <summary>
		/// Gets the selected recipient key.
		/// </summary>
		/// <value>The selected key.</value>
		public AutocryptKey? Key {
			get;
		}
	}

	public sealed class AutocryptRecommendation {
		private AutocryptRecommendation (AutocryptRecommendationLevel level,
			Dictionary<string, AutocryptRecipientRecommendation> recipients)
		{
			Recipients = new ReadOnlyDictionary<string, AutocryptRecipientRecommendation> (recipients);
			Level = level;
		}

		/// <summary>
		/// Gets the overall recommended usage level.
		/// </summary>
		/// <value>The recommended usage level.</value>
		public AutocryptRecommendationLevel Level {
			get;
		}

		/// <summary>
		/// Gets the individual recipient evaluations.
		/// </summary>
		/// <remarks>
		/// Parsed keys are candidates, not capability attestations.
		/// </remarks>
		/// <value>The recipient evaluations.</value>
		public IReadOnlyDictionary<string, AutocryptRecipientRecommendation> Recipients {
			get;
		}

		static bool IsUsable (AutocryptKey? key, DateTimeOffset time, Predicate<AutocryptKey>? canUseKey)
		{
			return key is not null && key.IsUsableAt (time) && (canUseKey is null || canUseKey (key));
		}

		/// <summary>
		/// A usable direct key always takes precedence over gossip, even newer gossip. Without any
		/// usable key the result is Disable, which an encrypted reply does not raise.
		/// </summary>
		static AutocryptRecipientRecommendation EvaluateRecipient (AutocryptPeerState? peer,
			AutocryptPreference preference, DateTimeOffset time, bool encryptedReply, Predicate<AutocryptKey>? canUseKey)
		{
			AutocryptRecommendationReason reason;
			AutocryptRecommendationLevel level;
			AutocryptKey? key;

			if (peer is not null && IsUsable (peer.DirectKey, time, canUseKey)) {
				key = peer.DirectKey;
				// A null age compares false below, so a direct key without both timestamps is
				// never treated as stale.
				var age = peer.LastSeen.HasValue && peer.DirectTimestamp.HasValue ? peer.LastSeen.Value - peer.DirectTimestamp.Value : (TimeSpan?) null;
				// Stale when last activity exceeds the key's timestamp by more than 35 days, e.g.
				// key at day 0 and last seen at day 40.
				if (age > TimeSpan.FromDays (35)) {
					reason = AutocryptRecommendationReason.StaleDirectKey;
					level = AutocryptRecommendationLevel.Discourage;
				} else {
					reason = AutocryptRecommendationReason.DirectKey;
					level = AutocryptRecommendationLevel.Available;
					// Encrypt needs Mutual on both sides; one-sided Mutual stays Available.
					if (preference == AutocryptPreference.Mutual && peer.Preference == AutocryptPreference.Mutual) {
						reason |= AutocryptRecommendationReason.MutualPreference;
						level = AutocryptRecommendationLevel.Encrypt;
					}
				}
			} else if (peer is not null && IsUsable (peer.GossipKey, time, canUseKey)) {
				key = peer.GossipKey;
				reason = AutocryptRecommendationReason.GossipKey;
				level = AutocryptRecommendationLevel.Discourage;
			} else {
				return new AutocryptRecipientRecommendation (AutocryptRecommendationLevel.Disable, AutocryptRecommendationReason.NoUsableKey, null);
			}

			// Replying to encrypted mail raises any usable key to Encrypt, even a stale or
			// gossiped one.
			if (encryptedReply) {
				reason |= AutocryptRecommendationReason.EncryptedReply;
				level = AutocryptRecommendationLevel.Encrypt;
			}

			return new AutocryptRecipientRecommendation (level, reason, key);
		}

		public static AutocryptRecommendation Evaluate (AutocryptPreference preference,
			IEnumerable<MimeKit.MailboxAddress> recipients,
			IReadOnlyDictionary<string, AutocryptPeerState> peers, DateTimeOffset time,
			bool encryptedReply, Predicate<AutocryptKey>? canUseKey = null)
		{
			if (recipients is null)
				throw new ArgumentNullException (nameof (recipients));

			if (peers is null)
				throw new ArgumentNullException (nameof (peers));

			if (preference != AutocryptPreference.NoPreference && preference != AutocryptPreference.Mutual)
				throw new ArgumentOutOfRangeException (nameof (preference));

			// Keys are canonical addresses, so ordinal comparison is used and duplicate recipients
			// are evaluated once.
			var map = new Dictionary<string, AutocryptRecipientRecommendation> (StringComparer.Ordinal);
			// The overall level is the lowest recipient level by the enum's numeric order; no
			// recipients gives Disable.
			var level = AutocryptRecommendationLevel.Encrypt;
			foreach (var recipient in recipients) {
				if (recipient is null || !AutocryptValue.TryCanonicalize (recipient.Address, out string? address))
					throw new ArgumentException ("Expected a recipient with a single addr-spec.", nameof (recipients));

				if (map.ContainsKey (address))
					continue;

				// A recipient missing from peers is evaluated with a null peer and gets Disable;
				// an entry stored under a different address throws.
				if (peers.TryGetValue (address, out var peer) && (peer is null || peer.Address != address))
					throw new ArgumentException ("The peer state does not match the recipient.", nameof (peers));

				var result = EvaluateRecipient (peer, preference, time, encryptedReply, canUseKey);
				map.Add (address, result);
				if (result.Level < level)
					level = result.Level;
			}

			return new AutocryptRecommendation (map.Count == 0 ? AutocryptRecommendationLevel.Disable : level, map);
		}
	}
}
