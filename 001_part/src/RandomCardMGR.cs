#nullable enable

using System;
using System.Collections.Generic;
using SQLite;
using UnityEngine;

/// <summary>
/// Local random-card selection.
/// Owns per-account local history and eligibility gates.
/// Does not own source listing, card resolution, or interface action.
/// </summary>
public class RandomCardMGR : MonoBehaviour
{
	#region Constants
		/// <summary>
		/// Caps how many history rows are kept per user and how many are read back for suppression,
		/// so a card can only repeat once it falls outside the newest 1000 picks.
		/// </summary>
		private const int HistoryLimit = 1000;
		/// <summary>
		/// Bounds the rowid draws for one eligible row, so a catalog where few or no rows pass
		/// IsEligible fails instead of looping forever.
		/// </summary>
		private const int MaxEligibilityDrawAttempts = 1000;
	#endregion

	#region Properties
		public bool IsInitialized { get; private set; }
		public string LastError { get; private set; } = "";
	#endregion

	#region Fields
		/// <summary>
		/// Highest rowid seen at initialization; draws land in 1..maxCatalogRowID, so rows added to
		/// the catalog after Initialize are never drawn directly.
		/// </summary>
		private long maxCatalogRowID;
		/// <summary>
		/// Keys compare case-insensitively, so format names from the catalog need not match the
		/// caller's casing.
		/// </summary>
		private readonly Dictionary<string, int> formatPlayCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		private readonly System.Random random = new System.Random();
	#endregion

	#region Public Methods
		/// <summary>Creates the minimal local tables needed for random-card suppression and reports readiness.</summary>
		public bool Initialize()
		{
			// Before initialize.
			LastError = "";
			// Returns early so repeated calls do not reopen the databases or re-read the rowid
			// bound.
			if (IsInitialized)
			{
				// After initialize when already ready.
				return true;
			}

			UserDatabaseMGR userDatabaseMGR = ScriptMGR.Instance.userDatabaseMGR;
			CardCatalogMGR cardCatalogMGR = ScriptMGR.Instance.cardCatalogMGR;
			if (userDatabaseMGR == null || !userDatabaseMGR.IsInitialized)
			{
				// After initialize when User Database is unavailable.
				LastError = "The First Strike user database must be initialized before RandomCardMGR.";
				Debug.LogWarning(LastError);
				return false;
			}

			if (cardCatalogMGR == null || !cardCatalogMGR.IsInitialized)
			{
				// After initialize when card catalog is unavailable.
				LastError = "The card catalog must be initialized before RandomCardMGR.";
				Debug.LogWarning(LastError);
				return false;
			}

			try
			{
				// Create is allowed here so a fresh user database gets the rating and history
				// tables on first run.
				using (SQLiteConnection userConnection = new SQLiteConnection(userDatabaseMGR.DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create))
				{
					// Before schema.
					EnsureSchema(userConnection);
					// After schema.
				}

				// Read-only because this class only reads the catalog; IFNULL turns an empty table
				// into 0, which fails the check below.
				using (SQLiteConnection catalogConnection = new SQLiteConnection(cardCatalogMGR.ActiveCatalogPath, SQLiteOpenFlags.ReadOnly))
				{
					// Before reading catalog rowid bounds.
					maxCatalogRowID = catalogConnection.ExecuteScalar<long>("SELECT IFNULL(MAX(rowid), 0) FROM AllVersions;");
					// After reading catalog rowid bounds when initialization is valid.
					if (maxCatalogRowID <= 0L)
					{
						// After reading catalog rowid bounds when active catalog has no versions.
						LastError = "The active card catalog contains no card versions.";
						Debug.LogWarning(LastError);
						return false;
					}
				}

				// Set only after schema and rowid bound both succeed, so TrySelectNext retries
				// Initialize after any failure.
				IsInitialized = true;
				Debug.Log("RandomCardMGR: Ready.");
				return true;
			}
			catch (System.Exception exception)
			{
				// After initialize when database access fails.
				LastError = "Unable to initialize RandomCardMGR: " + exception.Message;
				Debug.LogError(LastError);
				return false;
			}
		}

		/// <summary>Accepts format play counts for LF1 and LF2 without consulting downloaded event data.</summary>
		public void SetFormatPlayCounts(IReadOnlyDictionary<string, int> counts)
		{
			// Before replacing format play counts.
			formatPlayCounts.Clear();
			// Counts are cleared even on null, so a null argument leaves every format at zero and
			// LF1 then passes any card with a legal format while LF2 fails all.
			if (counts == null)
			{
				// After replacing format play counts when no counts are supplied.
				return;
			}

			foreach (KeyValuePair<string, int> item in counts)
			{
				// Before copying one format play count.
				if (!string.IsNullOrWhiteSpace(item.Key))
				{
					// Negative counts are clamped to 0 and keys trimmed; later duplicates after
					// trimming overwrite earlier ones.
					formatPlayCounts[item.Key.Trim()] = Math.Max(0, item.Value);
				}
				// After copying one format play count.
			}
			// After replacing format play counts.
		}

		/// <summary>Selects one eligible CardVersion through the configured gate loop.</summary>
		public bool TrySelectNext(out CardVersion? cardVersion)
		{
			// Before selecting.
			cardVersion = null;
			LastError = "";
			// Lazily initializes so callers need not call Initialize first.
			if (!IsInitialized && !Initialize())
			{
				// After initialize when not ready and initialization fails.
				return false;
			}

			AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
			// With no account manager the ID is null and the whitespace check below rejects it.
			string firstStrikeUserID = accountMGR?.FirstStrikeUserID ?? null!;
			if (string.IsNullOrWhiteSpace(firstStrikeUserID))
			{
				// After checking session when no account ID is available.
				LastError = "A loaded First Strike account is required to select a local random card.";
				Debug.LogWarning(LastError);
				return false;
			}

			try
			{
				// After checking session when account ID is available.
				using (SQLiteConnection userConnection = new SQLiteConnection(ScriptMGR.Instance.userDatabaseMGR.DatabasePath, SQLiteOpenFlags.ReadWrite))
				using (SQLiteConnection catalogConnection = new SQLiteConnection(ScriptMGR.Instance.cardCatalogMGR.ActiveCatalogPath, SQLiteOpenFlags.ReadOnly))
				{
					// Before loading history.
					LoadHistory(userConnection, firstStrikeUserID, out HashSet<string> recentCatalogIDs, out HashSet<string> recentOracleIDs);
					// After loading history.
					for (int gate = 1; gate <= 5; gate++)
					{
						// Before drawing gate candidate.
						if (!TryDrawEligibleCandidate(catalogConnection, out RandomCardCandidate? candidate))
						{
							// After drawing gate candidate when catalog cannot provide candidates.
							return false;
						}

						// After drawing gate candidate when candidate can be checked.
						if (PassesGate(gate, userConnection, catalogConnection, firstStrikeUserID, candidate!, recentCatalogIDs, recentOracleIDs))
						{
							// Before resolving selected candidate.
							if (!ScriptMGR.Instance.cardSourceMGR.TryGetVersion(candidate!.CatalogID, out cardVersion))
							{
								// After resolving selected candidate when source cannot resolve CatalogID.
								Debug.LogWarning("RandomCardMGR: CatalogID '" + candidate.CatalogID + "' could not be resolved by CardSourceMGR.");
								// An unresolvable pick moves on to the next, looser gate with a
								// fresh draw rather than retrying the same gate.
								continue;
							}
							// After resolving selected candidate when source resolves CatalogID.

						// Before recording history.
							RecordHistory(userConnection, firstStrikeUserID, candidate);
							// After recording history.
							return true;
						}
					}

					// After running gate loop with no contract result.
					LastError = "Unable to select a local random card.";
					Debug.LogWarning(LastError);
					return false;
				}
			}
			catch (System.Exception exception)
			{
				// After selecting when selection or history recording fails.
				LastError = "Unable to select a local random card: " + exception.Message;
				Debug.LogError(LastError);
				return false;
			}
		}
	#endregion

	#region Private Methods
		/// <summary>Ensures the local ratings and random-card history tables exist.</summary>
		private void EnsureSchema(SQLiteConnection connection)
		{
			// Before OracleRatings.
			connection.Execute(
				@"CREATE TABLE IF NOT EXISTS OracleRatings
				(
					FirstStrikeUserID TEXT NOT NULL,
					OracleID TEXT NOT NULL,
					MechanicsRating INTEGER NULL,
					FavoriteRating INTEGER NULL,
					PRIMARY KEY
					(
						FirstStrikeUserID,
						OracleID
					)
				);");
			// After OracleRatings.

			// Before VersionRatings.
			connection.Execute(
				@"CREATE TABLE IF NOT EXISTS VersionRatings
				(
					FirstStrikeUserID TEXT NOT NULL,
					CatalogID TEXT NOT NULL,
					OracleID TEXT NOT NULL,
					DesignRating INTEGER NULL,
					FavoritePrint INTEGER NOT NULL DEFAULT 0,
					PRIMARY KEY
					(
						FirstStrikeUserID,
						CatalogID
					)
				);");
			// After VersionRatings.

			// Before favorite print index.
			connection.Execute(
				@"CREATE UNIQUE INDEX IF NOT EXISTS UX_VersionRatings_FavoritePrint
				ON VersionRatings
				(
					FirstStrikeUserID,
					OracleID
				)
				WHERE FavoritePrint = 1;");
			// After favorite print index.

			// Before history.
			connection.Execute(
				@"CREATE TABLE IF NOT EXISTS RandomCardHistory
				(
					HistoryID INTEGER PRIMARY KEY AUTOINCREMENT,
					FirstStrikeUserID TEXT NOT NULL,
					CatalogID TEXT NOT NULL,
					OracleID TEXT NOT NULL
				);");
			// After history.

			// Before history index.
			connection.Execute(
				@"CREATE INDEX IF NOT EXISTS IX_RandomCardHistory_User_History
				ON RandomCardHistory
				(
					FirstStrikeUserID,
					HistoryID DESC
				);");
			// After history index.
		}

		/// <summary>Draws rowids until one catalog row has the GDD's minimum eligibility values.</summary>
		private bool TryDrawEligibleCandidate(SQLiteConnection catalogConnection, out RandomCardCandidate? candidate)
		{
			// Before draw.
			candidate = null;
			for (int attempt = 0; attempt < MaxEligibilityDrawAttempts; attempt++)
			{
				// Before rowid draw.
				long randomRowID = NextRowID();
				// After rowid draw.

				// Before forward lookup.
				List<RandomCardCandidate> forward = catalogConnection.Query<RandomCardCandidate>(
					@"SELECT
						av.rowid AS RowID,
						av.CatalogID,
						av.OracleID,
						av.IsDefault,
						lv.TypeClassification,
						si.SetType
					FROM AllVersions AS av
					LEFT JOIN LatestVersions AS lv
						ON lv.OracleID = av.OracleID
					LEFT JOIN SetInfo AS si
						ON si.SetID = av.SetID
					WHERE av.rowid >= ?
					ORDER BY av.rowid
					LIMIT 1;",
					randomRowID);
				// After forward lookup.

				// Before wraparound lookup.
				if (forward.Count == 0)
				{
					// After wraparound lookup when forward lookup misses.
					forward = catalogConnection.Query<RandomCardCandidate>(
						@"SELECT
							av.rowid AS RowID,
							av.CatalogID,
							av.OracleID,
							av.IsDefault,
							lv.TypeClassification,
							si.SetType
						FROM AllVersions AS av
						LEFT JOIN LatestVersions AS lv
							ON lv.OracleID = av.OracleID
						LEFT JOIN SetInfo AS si
							ON si.SetID = av.SetID
						ORDER BY av.rowid
						LIMIT 1;");
				// After wraparound lookup.
				}

				// Before eligibility check.
				if (forward.Count == 0)
				{
					// After eligibility check when catalog has no rows.
					LastError = "The active card catalog contains no selectable card versions.";
					Debug.LogWarning(LastError);
					return false;
				}

				if (IsEligible(forward[0]))
				{
					// After eligibility check when candidate is eligible.
					candidate = forward[0];
					return true;
				}
				// After eligibility check when candidate is not eligible.
			}

			LastError = "Unable to find an eligible card after " + MaxEligibilityDrawAttempts + " random draws.";
			Debug.LogWarning(LastError);
			return false;
		}

		/// <summary>Returns a random one-based catalog rowid in the active catalog range.</summary>
		private long NextRowID()
		{
			// Before empty-range guard.
			if (maxCatalogRowID <= 1L)
			{
				// After empty-range guard when the only safe rowid is 1.
				return 1L;
			}

			// NextDouble is below 1, so the result stays in 1..maxCatalogRowID; for a max of 10 a
			// sample of 0.95 gives 1 + 9 = 10.
			double sample = random.NextDouble();
			return 1L + (long)Math.Floor(sample * maxCatalogRowID);
		}

		/// <summary>Checks row-local eligibility rules that storage does not otherwise express.</summary>
		private bool IsEligible(RandomCardCandidate candidate)
		{
			// Before eligibility checks.
			if (candidate == null || string.IsNullOrWhiteSpace(candidate.CatalogID) || string.IsNullOrWhiteSpace(candidate.OracleID))
			{
				// After required-value checks when candidate is missing required values.
				return false;
			}

			// Only the default printing of each card is drawn; other printings are skipped even
			// when their rowid is hit.
			if (candidate.IsDefault != 1)
			{
				// After primary-print checks when candidate is not default.
				return false;
			}

			// Null SetType, from a missing SetInfo row, is not treated as a token.
			if (string.Equals(candidate.SetType, "token", StringComparison.OrdinalIgnoreCase))
			{
				// After token check when candidate is token.
				return false;
			}

			// Both words must appear anywhere in the type text, in either order and any case.
			if (!string.IsNullOrWhiteSpace(candidate.TypeClassification) &&
				candidate.TypeClassification.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) >= 0 &&
				candidate.TypeClassification.IndexOf("Land", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// After basic-land check when candidate is basic land.
				return false;
			}
			// After row-local rules when candidate is eligible.
			return true;
		}

		/// <summary>Checks a numbered gate against catalog and local user state.</summary>
		private bool PassesGate(int gate,
			SQLiteConnection userConnection,
			SQLiteConnection catalogConnection,
			string firstStrikeUserID,
			RandomCardCandidate candidate,
			HashSet<string> recentCatalogIDs,
			HashSet<string> recentOracleIDs)
		{
			// Gates run from strictest to loosest; each gate draws its own candidate, so one
			// random card is tested against one gate only, and gate 5 accepts whatever eligible
			// card it draws.
			bool notRecentOracle = !recentOracleIDs.Contains(candidate.OracleID);
			bool notRecentVersion = !recentCatalogIDs.Contains(candidate.CatalogID);
			// Before reading user state.
			ReadRatingState(userConnection, firstStrikeUserID, candidate, out int assignedRatingCount,
				out bool mechanicsAssigned, out bool favoriteAssigned);
			// True only when none of mechanics, favorite or design is set; the count ranges 0 to
			// 3.
			bool noRatingsAssigned = assignedRatingCount == 0;
			bool designAndFavoriteNotAssigned = !favoriteAssigned && assignedRatingCount == (mechanicsAssigned ? 1 : 0);
			bool atMostOneRatingAssigned = assignedRatingCount <= 1;
			// With at most three possible ratings this fails only when all three are set.
			bool fewerThanThreeRatingsAssigned = assignedRatingCount < 3;
			// After reading user state.

			// Before reading format legality.
			List<LegalFormatRecord> legalFormats = catalogConnection.Query<LegalFormatRecord>(
				@"SELECT Format
				FROM FormatLegality
				WHERE OracleID = ?
					AND Legality IN ('legal', 'restricted');",
				candidate.OracleID);
			// Legality rows are limited to 'legal' and 'restricted', so a card with only banned or
			// missing entries fails both LF1 and LF2.
			bool lf1 = PassesLF1(legalFormats);
			bool lf2 = PassesLF2(legalFormats);
			// After reading format legality.

			// Before gate contract.
			switch (gate)
			{
				// Before gate 1 contract.
				case 1:
					// After gate 1 contract.
					return notRecentOracle && noRatingsAssigned && lf1;
				// Before gate 2 contract.
				case 2:
					// After gate 2 contract.
					return notRecentOracle && designAndFavoriteNotAssigned && lf1;
				// Before gate 3 contract.
				case 3:
					// After gate 3 contract.
					return notRecentOracle && atMostOneRatingAssigned && lf2;
				// Before gate 4 contract.
				case 4:
					// After gate 4 contract.
					return notRecentVersion && fewerThanThreeRatingsAssigned && lf2;
				// Before gate 5 contract.
				case 5:
					// After gate 5 contract.
					return true;
				// Unreachable from TrySelectNext, which only passes 1 to 5.
				default:
					// After gate contract when gate number is invalid.
					return false;
			}
		}

		/// <summary>Reads Oracle- and version-level ratings used to count assigned user ratings.</summary>
		private void ReadRatingState(SQLiteConnection userConnection,
			string firstStrikeUserID,
			RandomCardCandidate candidate,
			out int assignedRatingCount,
			out bool mechanicsAssigned,
			out bool favoriteAssigned)
		{
			// Before defaults.
			assignedRatingCount = 0;
			mechanicsAssigned = false;
			favoriteAssigned = false;
			// After defaults.

			// Before Oracle read.
			List<OracleRatingRecord> oracleRatings = userConnection.Query<OracleRatingRecord>(
				@"SELECT MechanicsRating, FavoriteRating
				FROM OracleRatings
				WHERE FirstStrikeUserID = ?
					AND OracleID = ?
				LIMIT 1;",
				firstStrikeUserID,
				candidate.OracleID);
			// After Oracle read.

			// Before counting Oracle ratings.
			if (oracleRatings.Count > 0)
			{
				// After counting Oracle ratings when a row exists.
				mechanicsAssigned = oracleRatings[0].MechanicsRating.HasValue;
				// A row with both columns null counts as no ratings, the same as a missing row.
				favoriteAssigned = oracleRatings[0].FavoriteRating.HasValue;
				if (mechanicsAssigned)
				{
					assignedRatingCount++;
				}
				// After mechanics rating count.

				if (favoriteAssigned)
				{
					assignedRatingCount++;
				}
				// After favorite rating count.
			}
			// After counting Oracle ratings.

			// Before counting version ratings.
			int designRatings = userConnection.ExecuteScalar<int>(
				@"SELECT COUNT(*)
				FROM VersionRatings
				WHERE FirstStrikeUserID = ?
					AND CatalogID = ?
					AND DesignRating IS NOT NULL;",
				firstStrikeUserID,
				candidate.CatalogID);
			// After counting version ratings.

			// Before adding version ratings.
			if (designRatings > 0)
			{
				// After adding version ratings when a rating exists.
				assignedRatingCount++;
			}
			// After adding version ratings.
		}

		/// <summary>Implements LF1: at least one legal format ties for highest playCount.</summary>
		private bool PassesLF1(List<LegalFormatRecord> legalFormats)
		{
			// Before checks.
			if (legalFormats == null || legalFormats.Count == 0)
			{
				// After checks when no legal formats exist.
				return false;
			}

			// Starts at 0 so the zero clamp in SetFormatPlayCounts makes 0 mean no usable data.
			int maxPlayCount = 0;
			// Example: counts {A: 5, B: 5, C: 2} give max 5, so a card legal in B passes and one
			// legal only in C fails.
			foreach (KeyValuePair<string, int> play in formatPlayCounts)
			{
				// Before max scan.
				if (play.Value > maxPlayCount)
				{
					// After max scan when count is larger.
					maxPlayCount = play.Value;
				}
				// After max scan.
			}

			// Before all-zero guard.
			if (maxPlayCount == 0)
			{
				// After all-zero guard when no usable play counts exist.
				return true;
			}
			// After all-zero guard when usable play counts exist.

			foreach (LegalFormatRecord legal in legalFormats)
			{
				// Before tie scan.
				if (formatPlayCounts.TryGetValue(legal.Format, out int count) && count == maxPlayCount)
				{
					// After tie scan when format ties max.
					return true;
				}
				// After tie scan when format is not tied.
			}

			// After tie scan.
			return false;
		}

		/// <summary>Implements LF2: at least one legal format has playCount greater than zero.</summary>
		private bool PassesLF2(List<LegalFormatRecord> legalFormats)
		{
			// Before checks.
			if (legalFormats == null || legalFormats.Count == 0)
			{
				// After checks when no legal formats exist.
				return false;
			}

			// A format with no entry in the play counts counts as zero.
			foreach (LegalFormatRecord legal in legalFormats)
			{
				// Before play count scan.
				if (formatPlayCounts.TryGetValue(legal.Format, out int count) && count > 0)
				{
					// After play count scan when format has positive play count.
					return true;
				}
				// After play count scan when format has no positive play count.
			}

			// After play count scan.
			return false;
		}

		/// <summary>Loads this user's newest 1000 selected CatalogIDs and OracleIDs.</summary>
		private void LoadHistory(SQLiteConnection connection,
			string firstStrikeUserID,
			out HashSet<string> recentCatalogIDs,
			out HashSet<string> recentOracleIDs)
		{
			// Before sets.
			recentCatalogIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Sets match IDs case-insensitively, like the format counts.
			recentOracleIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// After sets.

			// Before history read.
			List<RandomCardHistoryRecord> history = connection.Query<RandomCardHistoryRecord>(
				@"SELECT CatalogID, OracleID
				FROM RandomCardHistory
				WHERE FirstStrikeUserID = ?
				ORDER BY HistoryID DESC
				LIMIT ?;",
				firstStrikeUserID,
				HistoryLimit);
			// After history read.

			// Before populating history sets.
			foreach (RandomCardHistoryRecord record in history)
			{
				// Before populating one history record.
				recentCatalogIDs.Add(record.CatalogID);
				// Oracle suppression covers every printing of a recently picked card, while the
				// CatalogID set only blocks the exact printing; gate 4 uses the latter.
				recentOracleIDs.Add(record.OracleID);
				// After populating one history record.
			}
			// After populating history sets.
		}

		/// <summary>Records the selected version and prunes the user's history bound.</summary>
		private void RecordHistory(SQLiteConnection connection, string firstStrikeUserID, RandomCardCandidate candidate)
		{
			// Before insert.
			connection.Execute(
				@"INSERT INTO RandomCardHistory
				(
					FirstStrikeUserID,
					CatalogID,
					OracleID
				)
				VALUES (?, ?, ?);",
				firstStrikeUserID,
				candidate.CatalogID,
				candidate.OracleID);
			// After insert.

			// Before pruning.
			connection.Execute(
				@"DELETE FROM RandomCardHistory
				WHERE FirstStrikeUserID = ?
					AND HistoryID NOT IN
					(
						SELECT HistoryID
						FROM RandomCardHistory
						WHERE FirstStrikeUserID = ?
						ORDER BY HistoryID DESC
						LIMIT ?
					);",
				firstStrikeUserID,
				firstStrikeUserID,
				HistoryLimit);
			// After pruning.
		}
	#endregion

	#region Data
		/// <summary>
		/// Columns from the LEFT JOINs can be null despite the null! initializers when no
		/// LatestVersions or SetInfo row matches.
		/// </summary>
		private class RandomCardCandidate
		{
			#region Properties
				public long RowID { get; set; }
				public string CatalogID { get; set; } = null!;
				public string OracleID { get; set; } = null!;
				public int IsDefault { get; set; }
				public string TypeClassification { get; set; } = null!;
				public string SetType { get; set; } = null!;
			#endregion
		}

		private class LegalFormatRecord
		{
			#region Properties
				public string Format { get; set; } = null!;
			#endregion
		}

		private class OracleRatingRecord
		{
			#region Properties
				public int? MechanicsRating { get; set; }
				public int? FavoriteRating { get; set; }
			#endregion
		}

		private class RandomCardHistoryRecord
		{
			#region Properties
				public string CatalogID { get; set; } = null!;
				public string OracleID { get; set; } = null!;
			#endregion
		}
	#endregion
}
