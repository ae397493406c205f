/*
 * Migrates a serialized game state, held as nested string-keyed dictionaries, forward from its
 * stored data version to a target version. Convert walks an ordered ladder of steps ending at
 * versions 7, 8, 16, 19, 26, 29 and 35. Each step runs only when the data is below that step's
 * version and the target is at or above it, and then advances the working version so that later
 * steps see the upgraded shape. Player data is passed down through a private Context whose methods
 * repeat the same ladder for lanes, cards, creatures, relics, modifiers and abilities. In the
 * version 19 step, the Context first gathers the players' old ids and then converts the players,
 * so that card abilities can rewrite their source ids from that map.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Has no state of its own; each step is self-contained. A null data dictionary counts as
	/// nothing to convert and returns true.
	/// </summary>
	public static class SGameVersioner
	{
		// Conversion function for SGame
		static public bool Convert(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
		{
			if (data != null)
			{
				// 1. (version 6 -> 7)
				{
					int currentVersion = 7;
					// With dataVersion 5 and targetVersion 7, this step runs and sets dataVersion
					// to 7. With a target of 6 it is skipped, and so is every later step, because
					// their versions are all higher.
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// A fresh Context is enough here because ConvertPlayer at this version
						// only touches the library, not the player id map.
						Context context = new Context();
						VersionerUtil.ConvertSubobjectList(dataVersion, currentVersion, data, "players", context.ConvertPlayer);
						dataVersion = currentVersion;
					}
				}

				// 2. (version 7 -> 8) new PhaseStates structure
				{
					int currentVersion = 8;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						Dictionary<string, object> phase;
						// If there is no PhaseState, nothing is moved, but the version still
						// advances to 8.
						if (VersionerUtil.TryGetSubobject(data, "PhaseState", out phase))
						{
							// The single PhaseState is removed before the checks below, so a
							// missing or empty GamePhase returns false with the dictionary already
							// lacking it.
							data.Remove("PhaseState");

							if (!XDebug.Verify(data.TryGetValue("GamePhase", out var phaseValue)))
								return false;

							// GamePhase must be a non-empty string, because PhaseStateVersioner
							// needs it to interpret the phase object.
							string phaseString = phaseValue as string;
							if (!XDebug.Verify(!string.IsNullOrEmpty(phaseString)))
								return false;

							// If this conversion fails, the old phase is dropped and no
							// PhaseStates entry is created, yet the version still advances.
							if (PhaseStateVersioner.Convert(dataVersion, currentVersion, phase, phaseString))
							{
								// The new structure is a list of phase states; the old single
								// state becomes its only element.
								List<Dictionary<string, object>> phaseStates = new List<Dictionary<string, object>>();
								phaseStates.Add(phase);

								// TryAdd fails if a PhaseStates key already exists. That failure
								// is only reported through Verify and does not stop the migration.
								XDebug.Verify(data.TryAdd("PhaseStates", phaseStates));
							}
						}
						dataVersion = currentVersion;
					}
				}

				// 3. (version 15 -> 16) Lane structure
				{
					int currentVersion = 16;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// This is the same player conversion as step 7, now driven up to 16 so
						// that ConvertPlayer reaches its lane step.
						Context context = new Context();
						VersionerUtil.ConvertSubobjectList(dataVersion, currentVersion, data, "players", context.ConvertPlayer);
						dataVersion = currentVersion;
					}
				}

				// 4. (version 18 -> 19) Changed player ids. Changed GameSetup structure.
				{
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// None of this step's results are checked, so a failed subconversion still
						// lets the version advance to 19.
						VersionerUtil.ConvertSubobject(dataVersion, currentVersion, data, "gameSetup", GameSetupVersioner.Convert);

						Context context = new Context();
						// Order matters here. GatherPlayerIds must visit the players before
						// ConvertPlayer, because ability source ids under each player are
						// rewritten from the map it fills, and both calls share this one Context.
						VersionerUtil.ConvertSubobjectList(dataVersion, currentVersion, data, "players", context.GatherPlayerIds);
						VersionerUtil.ConvertSubobjectList(dataVersion, currentVersion, data, "players", context.ConvertPlayer);
						// scenarioScript may be absent, so the Optional helper is used.
						VersionerUtil.ConvertSubobjectOptional(dataVersion, currentVersion, data, "scenarioScript", ScenarioScriptVersioner.Convert);

						dataVersion = currentVersion;
					}
				}

				// 5. (version 25 -> 26)
				{
					int currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						Context context = new Context();
						// From this step on, every subconversion is checked, and the first failure
						// returns false. Because earlier steps already changed the dictionary in
						// place, the data is then left partly converted.
						if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, currentVersion, data, "gameSetup", GameSetupVersioner.Convert)))
							return false;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, currentVersion, data, "players", context.ConvertPlayer)))
							return false;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, currentVersion, data, "scenarioScript", ScenarioScriptVersioner.Convert)))
							return false;

						dataVersion = currentVersion;
					}
				}

				// 6. ver 28->29
				{
					int currentVersion = 29;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// At 29, only gameSetup changes; players are not touched.
						if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, currentVersion, data, "gameSetup", GameSetupVersioner.Convert)))
							return false;

						dataVersion = currentVersion;
					}
				}
				// 7. ver 30->35
				{
					int currentVersion = 35;
					// This step covers data from 29 up to 34 in one pass. For example, dataVersion
					// 30 goes straight to 35, and the players' lanes receive the creature action
					// rewrite.
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						Context context = new Context();
						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, currentVersion, data, "players", context.ConvertPlayer)))
							return false;

						dataVersion = currentVersion;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Holds state shared across one pass over the player list. A new instance is created per
		/// top-level step, so the id map is filled only in the version 19 step.
		/// </summary>
		private class Context
		{
			/// <summary>
			/// Maps a player's old iid string to its new id string. GatherPlayerIds fills it and
			/// convertSCardAbility reads it.
			/// </summary>
			private Dictionary<string, string> playerIdConversion = new Dictionary<string, string>();

			public bool GatherPlayerIds(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				int currentVersion = 19;
				if (dataVersion < currentVersion && targetVersion >= currentVersion)
				{
					int index;
					// index must exist and be below 4. With index 2, the new id becomes "57", so
					// indexes 0 to 3 give "55" to "58".
					if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "index", out index) && index < 4))
						return false;

					string id;
					if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "iid", out id)))
						return false;

					// A duplicate iid across players fails the gather instead of overwriting the
					// earlier mapping.
					if (!XDebug.Verify(!playerIdConversion.ContainsKey(id)))
						return false;

					playerIdConversion.Add(id, (55 + index).ToString());
				}
				return true;
			}

			/// <summary>
			/// Upgrades one player dictionary through the same version ladder as Convert, so the
			/// caller decides how far it goes by the bounds it passes.
			/// </summary>
			public bool ConvertPlayer(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				// 1. (version 6 -> 7)
				int currentVersion = 7;
				if (dataVersion < currentVersion && targetVersion >= currentVersion)
				{
					// The library result is not checked at this version.
					VersionerUtil.ConvertSubobject(dataVersion, currentVersion, data, "library", SLibraryVersioner.Convert);

					dataVersion = currentVersion;
				}

				// 2. (version 15 -> 16) Lane structure
				currentVersion = 16;
				if (dataVersion < currentVersion && targetVersion >= currentVersion)
				{
					// lanes is required here, unlike the optional keys in later steps.
					VersionerUtil.ConvertSubobject(dataVersion, currentVersion, data, "lanes", convertLanes);
					dataVersion = currentVersion;
				}

				// 3. (version 18 -> 19) Changed player ids
				currentVersion = 19;
				if (dataVersion < currentVersion && targetVersion >= currentVersion)
				{
					// Each key below is converted on its own. path and power are both relic
					// objects, and abilities sits under an extra wrapper that convertSAbilities
					// handles.
					int fromVersion = dataVersion;
					VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "abilities", convertSAbilities);
					VersionerUtil.ConvertSubobjectListOptional(fromVersion, targetVersion, data, "hand", convertSCard);
					VersionerUtil.ConvertSubobject(fromVersion, currentVersion, data, "lanes", convertLanes);
					VersionerUtil.ConvertSubobjectListOptional(fromVersion, targetVersion, data, "PlayerModifiers", convertPlayerModifier, true);
					VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "path", convertRelic);
					VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "power", convertRelic);

					dataVersion = currentVersion;
				}

				// 4. ver 25->26
				currentVersion = 26;
				if (dataVersion < currentVersion && targetVersion >= currentVersion)
				{
					int fromVersion = dataVersion;
					// This uses the same keys as the 19 step, but the first failed key returns
					// false and leaves the remaining keys unconverted.
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "abilities", convertSAbilities)))
						return false;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(fromVersion, targetVersion, data, "hand", convertSCard)))
						return false;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobject(fromVersion, currentVersion, data, "lanes", convertLanes)))
						return false;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(fromVersion, targetVersion, data, "PlayerModifiers", convertPlayerModifier, true)))
						return false;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "path", convertRelic)))
						return false;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "power", convertRelic)))
						return false;

					dataVersion = currentVersion;
				}

				// 5. ver 29 -> 35 (Removed actions per card per turn)
				currentVersion = 35;
				if (dataVersion < currentVersion && targetVersion >= currentVersion)
				{
					// Only lanes carry the 35 change, which reaches creatures through convertLanes
					// and convertSLane.
					if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, currentVersion, data, "lanes", convertLanes)))
						return false;

					dataVersion = currentVersion;
				}

				return true;
			}

			/// <summary>
			/// The player's lanes value is itself a dictionary whose own lanes list holds the
			/// individual lanes. Each step hands every lane to convertSLane.
			/// </summary>
			private bool convertLanes(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 15 -> 16) Lane structure
					int currentVersion = 16;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						VersionerUtil.ConvertSubobjectList(dataVersion, targetVersion, data, "lanes", convertSLane);
						dataVersion = currentVersion;
					}

					// 2. (version 18 -> 19) Changed player ids
					currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						VersionerUtil.ConvertSubobjectList(dataVersion, targetVersion, data, "lanes", convertSLane);
						dataVersion = currentVersion;
					}

					// 3. (version 25 -> 26)
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, targetVersion, data, "lanes", convertSLane)))
							return false;

						dataVersion = currentVersion;
					}

					// 4. (version 29 -> 35) Removed actions per card per turn
					currentVersion = 35;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, targetVersion, data, "lanes", convertSLane)))
							return false;

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// A lane may hold a creature and an enchantment, and both are optional. At 35 only the
			/// creature changes, so enchantments stop at 26.
			/// </summary>
			private bool convertSLane(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 15 -> 16) Lane structure
					int currentVersion = 16;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "creature", convertCreature);
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "enchantment", convertLaneEnchantment);

						dataVersion = currentVersion;
					}

					// 2. (version 18 -> 19) Changed player ids
					currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "creature", convertCreature);
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "enchantment", convertLaneEnchantment);
						dataVersion = currentVersion;
					}

					// 3. (version 25 -> 26)
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;
						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "creature", convertCreature)))
							return false;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "enchantment", convertLaneEnchantment)))
							return false;

						dataVersion = currentVersion;
					}

					// 4. (version 29 -> 35) Removed actions per card per turn
					currentVersion = 35;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;
						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "creature", convertCreature)))
							return false;

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// Reached from hands, and through the scard key of creatures, enchantments, relics and
			/// player modifiers.
			/// </summary>
			private bool convertSCard(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 18 -> 19) Changed player ids
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						// Card abilities live under an abilities wrapper, the same shape as a
						// player's abilities.
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "abilities", convertSAbilities);
						dataVersion = currentVersion;
					}

					// 2. (version 25 -> 26) 
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;
						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "abilities", convertSAbilities)))
							return false;

						// This is written as a string, not a number, and replaces any existing
						// value regardless of the card's state.
						data["revealedStealth"] = "0xffffffff"; // Needs updating all cards with reveal

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// A creature wraps an scard. Its own fields change only at 35, where the actions
			/// bitmask is split into counts and flags.
			/// </summary>
			private bool convertCreature(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 15 -> 16) Lane structure
					int currentVersion = 16;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// Nothing in a creature changes at 16; only the version advances.
						dataVersion = currentVersion;
					}

					// 2. (version 18 -> 19)
					currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard);
						dataVersion = currentVersion;
					}

					// 3. (version 25 -> 26)
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard)))
							return false;

						dataVersion = currentVersion;
					}

					// 4. (version 29 -> 35) Removed actions per card per turn
					currentVersion = 35;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// Creatures without actions are left unchanged. A non-int actions value
						// fails the conversion.
						if (data.TryGetValue("actions", out /*^object^notnull^*/var actionsObject/*^^*/))
						{
							if (!XDebug.Verify(actionsObject is int))
								return false;

							int actions = (int)actionsObject;
							int flags = 0;

							if (data.TryGetValue("flags", out /*^object^notnull^*/var flagsObject/*^^*/))
							{
								// A non-int flags value is reported and discarded, so the mapped
								// bits below start from zero.
								if (XDebug.Verify(flagsObject is int))
									flags = (int)flagsObject;
							}

							// Example: actions 37 has bits 0, 2 and 5 set, and bit 12 is clear.
							// StandardActions and MoveActions therefore become 1, flags gains 512
							// (bit 9), and existing flags of 1 become 513.
							if ((actions & (1 << 0)) != 0)
							{
								// Bit 12 suppresses StandardActions even when bit 0 is set. These
								// counts are only ever written as 1 and are never cleared.
								if ((actions & (1 << 12)) == 0)
								{
									data["StandardActions"] = 1;
								}
							}
							if ((actions & (1 << 2)) != 0)
							{
								data["MoveActions"] = 1;
							}
							if ((actions & (1 << 5)) != 0)
							{
								// Bits 5, 7 and 9 of actions map to flag bits 9, 12 and 11
								// respectively, ORed into any existing flags.
								flags |= (1 << 9);
							}
							if ((actions & (1 << 7)) != 0)
							{
								flags |= (1 << 12);
							}
							if ((actions & (1 << 9)) != 0)
							{
								flags |= (1 << 11);
							}

							// Any other bits of actions are dropped when the key is removed below.
							data["flags"] = flags;

							data.Remove("actions");
						}

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// An enchantment only upgrades its embedded scard. At 16 only the version advances.
			/// </summary>
			public bool convertLaneEnchantment(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 15 -> 16) Lane structure
					int currentVersion = 16;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						dataVersion = currentVersion;
					}

					// 2. (version 18 -> 19)
					currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard);
						dataVersion = currentVersion;
					}

					// 3. (version 25 -> 26)
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard)))
							return false;

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// A relic, stored under a player's path or power key, only upgrades its embedded
			/// scard.
			/// </summary>
			private bool convertRelic(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 18 -> 19)
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard);
						dataVersion = currentVersion;
					}

					// 2. (version 25 -> 26)
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard)))
							return false;

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// Upgrades the modifier's scard and, at 26, any modifier nested under subEntity.
			/// </summary>
			private bool convertPlayerModifier(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 18 -> 19)
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard);
						dataVersion = currentVersion;
					}
					// 2. ver 25 -> 26
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "scard", convertSCard)))
							return false;

						// A nested subEntity must declare the SPlayerModifier $type. It is
						// converted recursively from fromVersion to 26, so chains of modifiers are
						// handled to any depth, and any other type fails.
						if (VersionerUtil.TryGetSubobject(data, "subEntity", out Dictionary<string, object> entity))
						{
							if (!XDebug.Verify(VersionerUtil.TryGetSubobject(entity, "$type", out string className)))
								return false;

							if (className == "BrisaTec.Ccg.SPlayerModifier")
							{
								if (!XDebug.Verify(convertPlayerModifier(fromVersion, currentVersion, entity)))
									return false;
							}
							else
							{
								XDebug.Verify(false);
								return false;
							}
						}

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// The abilities value wraps an inner abilities dictionary, which
			/// convertSAbilitiesInternal converts at each step.
			/// </summary>
			private bool convertSAbilities(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 18 -> 19)
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "abilities", convertSAbilitiesInternal);
						dataVersion = currentVersion;
					}

					// 2. (version 25 -> 26)
					currentVersion = 26; 
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; 

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(fromVersion, currentVersion, data, "abilities", convertSAbilitiesInternal)))
							return false;

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			/// <summary>
			/// Converts each entry of the optional abilitiesOverride list as a card ability.
			/// </summary>
			private bool convertSAbilitiesInternal(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 18 -> 19)
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion; // Needed by subcalls if we do multiple versions in one pass
						VersionerUtil.ConvertSubobjectListOptional(fromVersion, currentVersion, data, "abilitiesOverride", convertSCardAbility);
						dataVersion = currentVersion;
					}
					// 2. (version 25 -> 26)
					currentVersion = 26; 
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						int fromVersion = dataVersion;

						if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(fromVersion, currentVersion, data, "abilitiesOverride", convertSCardAbility)))
							return false;

						dataVersion = currentVersion;
					}
				}
				return true;
			}

			private bool convertSCardAbility(int dataVersion, int targetVersion, Dictionary<string, /*^object^notnull^*/object/*^^*/> /*^notnull^*/data)
			{
				if (data != null)
				{
					// 1. (version 18 -> 19)
					int currentVersion = 19;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// Only a source found in the map is rewritten. For example, an old iid
						// gathered with index 1 becomes "56". Unknown sources, or a Context whose
						// map was never filled, leave source unchanged.
						if (VersionerUtil.TryGetSubobject(data, "source", out string sourceValue) && playerIdConversion.TryGetValue(sourceValue, out var conversion))
						{
							XDebug.Log("Converting source in SCardAbility from [" + sourceValue + "] to [" + conversion + "]");
							data["source"] = conversion;
						}

						dataVersion = currentVersion;
					}
					// 2. (version 25 -> 26)
					currentVersion = 26;
					if (dataVersion < currentVersion && targetVersion >= currentVersion)
					{
						// As with cards, this is written unconditionally as a string, replacing
						// any existing value.
						data["revealedStealth"] = "0xffffffff"; // Needs updating all cards with reveal

						dataVersion = currentVersion;
					}
				}
				return true;
			}
		}
	}
}
