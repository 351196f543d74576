/*
 * Handles admin config patches, the audit log, web push subscriptions, a chunked data export,
 * argument parsing helpers and chat mutes for the EvlatiaCore plugin. A config patch is checked
 * against allowed key lists, then merged onto a serialized copy of the current config. The merged
 * result is deserialized and normalized, then swapped in and saved. Chat messages enter through
 * ChatModHook, which asks FilterChat and ActiveMute whether the sender is muted; TickChatMod
 * expires timed mutes, and the native flag tracks whether the host also holds a mute. State
 * changes call MarkDirty for the affected data file and usually EmitEvent or AddAudit. An export
 * is built in the background from strings taken on the calling thread, then served in 180000-byte
 * chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oxide.Plugins.BelroRaCore
{
	public sealed partial class EvlatiaCore
	{
		/// <summary>
		/// Returns the command unchanged unless it is the GS() prefix followed by whitespace and a
		/// base64url JSON object with a non-empty CA() field. In that case the field's value
		/// becomes EO() and the payload is re-encoded after the Hc() prefix.
		/// </summary>
		public static string RedactConfigSet(string command)
		{

			if (command == null)
			{
				return null;
			}
			string trimmed = command.Trim();
			if (!trimmed.StartsWith(qa.vg.GS(), StringComparison.OrdinalIgnoreCase))
			{
				return command;
			}
			string encoded = trimmed.Substring(qa.vg.GS().Length);
			// The prefix must end at whitespace or at the end of the text, so a longer word that
			// merely starts with the prefix is left untouched.
			if (encoded.Length > 0 && !char.IsWhiteSpace(encoded[0]))
			{
				return command;
			}
			encoded = encoded.Trim();
			if (encoded.Length == 0)
			{
				return command;
			}
			try
			{
				JObject payload = EvlatiaJson.Parse(B64Url.DecodeText(encoded)) as JObject;
				if (payload == null)
				{
					// Text that decodes but is not a JSON object yields HC() instead of the
					// original, so the raw text is not passed through.
					return qa.vg.HC();
				}
				if (payload[qa.vg.CA()] == null)
				{
					return command;
				}
				// Only a missing field or an empty string keeps the original. Any other value,
				// including a JSON null or a number, is replaced, because the indexer returns a
				// Null-typed token for an explicit null.
				if (payload[qa.vg.CA()].Type == JTokenType.String && ((string)payload[qa.vg.CA()]).Length == 0)
				{
					return command;
				}
				payload[qa.vg.CA()] = qa.vg.EO();
				// The payload is written back as compact JSON, so whitespace inside the original
				// payload is not preserved.
				return qa.vg.Hc() + B64Url.EncodeText(payload.ToString(Formatting.None));
			}
			catch (Exception)
			{
				// Any decode or parse failure also yields HC() rather than the original command.
				return qa.vg.HC();
			}
		}

		/// <summary>
		/// Ids come from audit.nextId and rise by one per call. A null reason is stored as empty
		/// and a null source as gP(). The result field is kept in the record but left out of the
		/// emitted event.
		/// </summary>
		private AuditRecord AddAudit(string who, string command, string reason, string source, string result)
		{
			AuditRecord auditRecord = new AuditRecord
			{
				id = audit.nextId++,
				ts = host.Now,
				who = who,
				command = command,
				reason = (reason ?? string.Empty),
				source = (source ?? qa.vg.gP()),
				result = result
			};
			audit.entries.Add(auditRecord);
			// Trims from the front, so the oldest entries go first. For example, with 3 entries
			// over the cap, RemoveRange(0, 3) drops the first three.
			if (audit.entries.Count > AuditFile.MaxEntries)
			{
				audit.entries.RemoveRange(0, audit.entries.Count - AuditFile.MaxEntries);
			}
			MarkDirty(DataFile.Audit);
			EmitEvent(qa.vg.HD(), new AuditData
			{
				id = auditRecord.id,
				who = auditRecord.who,
				command = auditRecord.command,
				reason = auditRecord.reason,
				source = auditRecord.source
			});
			return auditRecord;
		}

		/// <summary>
		/// Validation runs in full before config is touched, so any CommandError leaves the live
		/// config unchanged.
		/// </summary>
		private string ApplyConfigSet(JObject patch)
		{
			// The Ca() key is dropped silently, and CB() is removed after its check, so neither
			// needs to appear in ConfigKeys for the loop below.
			patch.Remove(qa.vg.Ca());
			JToken relayToken = patch[qa.vg.CB()];
			if (relayToken != null)
			{
				// The relay section is accepted only if it deep-equals the current relay's wire
				// form, or a default RelayConfig when none is set. The relay cannot be changed
				// through this path.
				if (!JToken.DeepEquals(relayToken, (config.relay ?? new RelayConfig()).ToWire()))
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.Hd());
				}
				patch.Remove(qa.vg.CB());
			}
			JToken keyToken = patch[qa.vg.CA()];
			if (keyToken != null && keyToken.Type != JTokenType.Null && keyToken.Type != JTokenType.String)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.HE());
			}
			foreach (JProperty property in patch.Properties())
			{
				string name = property.Name;
				// The bZ() and bz() names get their own message, even if they also appear in
				// ConfigKeys.
				if (name == qa.vg.bZ() || name == qa.vg.bz())
				{
					throw new CommandError(qa.vg.Bi(), property.Name + qa.vg.He());
				}
				if (Array.IndexOf(EvlatiaCore.ConfigKeys, property.Name) < 0)
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.HF() + property.Name);
				}
			}
			// Each nested section must be an object whose property names are all in its allowed
			// list. Only one level of nesting is checked.
			CheckSubKeys(patch, qa.vg.Hf(), PushKinds.All);
			CheckSubKeys(patch, qa.vg.HG(), new string[4]
			{
				qa.vg.Hg(),
				qa.vg.HH(),
				qa.vg.Hh(),
				qa.vg.HI()
			});
			CheckSubKeys(patch, qa.vg.Hi(), new string[5]
			{
				qa.vg.HJ(),
				qa.vg.Hj(),
				qa.vg.HK(),
				qa.vg.Hk(),
				qa.vg.HL()
			});
			CheckSubKeys(patch, qa.vg.Hl(), new string[2]
			{
				qa.vg.Hg(),
				qa.vg.gH()
			});
			// HM() must be an array because the merge below replaces arrays whole instead of
			// combining them.
			if (patch[qa.vg.HM()] != null && patch[qa.vg.HM()].Type != JTokenType.Array)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.Hm());
			}
			// The patch is merged onto a serialized copy of the current config. Explicit JSON
			// nulls in the patch are ignored, so a null cannot clear a field, and arrays replace
			// the stored ones.
			JObject merged = JObject.FromObject(config, EvlatiaJson.Serializer);
			merged.Merge(patch, new JsonMergeSettings
			{
				MergeArrayHandling = MergeArrayHandling.Replace,
				MergeNullValueHandling = MergeNullValueHandling.Ignore
			});
			EvlatiaConfig newConfig;
			try
			{
				// Type mismatches surface here, and the message shown is clipped to 160
				// characters.
				newConfig = merged.ToObject<EvlatiaConfig>(EvlatiaJson.Serializer);
			}
			catch (Exception ex)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.HN() + EvlatiaText.Clip(ex.Message, 160));
			}
			if (newConfig.keywords != null && System.Linq.Enumerable.Any(newConfig.keywords, (string keyword) => keyword == null || keyword.Length == 0))
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.Hn());
			}
			// Normalize reports every problem at once. They are joined into one error, and
			// newConfig is discarded.
			List<string> problems = newConfig.Normalize();
			if (problems.Count > 0)
			{
				throw new CommandError(qa.vg.Bi(), string.Join(qa.vg.Cp(), problems.ToArray()));
			}
			// The time zone is checked only when the patch sent the HG() section. A patch that
			// does not touch that section does not recheck a stored zone.
			if (patch[qa.vg.HG()] is JObject && !EvlatiaTimeZones.Resolve(newConfig.quietHours.tz).Resolved)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.HO() + EvlatiaText.Clip(newConfig.quietHours.tz, 64) + qa.vg.Ho());
			}
			// debugCommands and relay always come from the live config, whatever the merge
			// produced.
			newConfig.debugCommands = config.debugCommands;
			newConfig.relay = config.relay;
			if (newConfig.steamApiKey != config.steamApiKey)
			{
				// ToList copies the matching keys first, because removing entries from the
				// dictionary while enumerating it would throw. Only entries whose status is gQ()
				// are dropped.
				foreach (string steamId in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(steam.entries, (KeyValuePair<string, SteamCacheEntry> entry) => entry.Value.status == qa.vg.gQ()), (KeyValuePair<string, SteamCacheEntry> entry) => entry.Key)))
				{
					steam.entries.Remove(steamId);
				}
				MarkDirty(DataFile.Steam);
			}
			// The new config is live before saving. A save failure only logs a warning, so memory
			// and disk can differ until the next successful save.
			config = newConfig;
			try
			{
				host.SaveConfig(config);
			}
			catch (Exception saveError)
			{
				host.Warn(qa.vg.FH() + saveError.Message);
			}
			return config.ToWire().ToString(Formatting.None);
		}

		/// <summary>
		/// A missing section passes. A section that is not an object, or that holds a property
		/// outside the allowed list, throws CommandError.
		/// </summary>
		private static void CheckSubKeys(JObject patch, string key, string[] allowed)
		{
			JToken token = patch[key];
			if (token == null)
			{
				return;
			}
			JObject section = token as JObject;
			if (!(token is JObject))
			{
				throw new CommandError(qa.vg.Bi(), key + qa.vg.HP());
			}
			foreach (JProperty property in section.Properties())
			{
				if (Array.IndexOf(allowed, property.Name) < 0)
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.Hp() + key + qa.vg.BC() + property.Name);
				}
			}
		}

		/// <summary>
		/// Adds or replaces a web push subscription, keyed by endpoint, after checking the
		/// endpoint, the keys, the label, the kinds and the iOS fields in that order.
		/// </summary>
		private string SubscribePush(JObject body, long now)
		{
			string endpoint = ReadString(body, qa.vg.gS(), null);
			string reason;
			if (!WebPush.IsAllowedEndpoint(endpoint, out reason))
			{
				throw new CommandError(qa.vg.Bi(), reason);
			}
			JObject keys = body[qa.vg.HQ()] as JObject;
			if (keys == null)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.Hq());
			}
			string p256dh = ReadString(keys, qa.vg.HR(), null);
			string auth = ReadString(keys, qa.vg.Hr(), null);
			try
			{
				// p256dh must decode to a point P256 accepts, and auth must decode to exactly 16
				// bytes. Only FormatException and ArgumentException become CommandError; other
				// exceptions propagate.
				P256.Decode(B64Url.Decode(p256dh));
				if (B64Url.Decode(auth).Length != 16)
				{
					throw new FormatException(qa.vg.HS());
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.Hs() + ex.Message);
			}
			// A missing or null label defaults to dA(). The length limit is 64 characters.
			string label = ReadString(body, qa.vg.HT(), qa.vg.dA());
			if (label.Length > 64)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.Ht());
			}
			List<string> kinds = null;
			JToken kindsToken = body[qa.vg.HU()];
			// A missing or null kinds token leaves kinds null. An array is validated element by
			// element.
			if (kindsToken != null && kindsToken.Type != JTokenType.Null)
			{
				JArray kindsArray = kindsToken as JArray;
				if (!(kindsToken is JArray))
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.Hu());
				}
				kinds = new List<string>();
				foreach (JToken kindToken in kindsArray)
				{
					// A non-string element becomes a null kind, fails IsValid, and the error shows
					// its raw JSON text. Duplicates keep their first position, so ["a","a","b"]
					// becomes ["a","b"].
					string kind = kindToken.Type == JTokenType.String ? ((string)kindToken) : null;
					if (!PushKinds.IsValid(kind))
					{
						string shown;
						if (kindToken == null)
						{
							shown = null;
						}
						else
						{
							shown = kindToken.ToString();
						}
						throw new CommandError(qa.vg.Bi(), qa.vg.HV() + shown);
					}
					if (!kinds.Contains(kind))
					{
						kinds.Add(kind);
					}
				}
			}
			string baseUrl;
			string server;
			ValidateIosFields(body, out baseUrl, out server);
			PushSubscriptionRecord existing = System.Linq.Enumerable.FirstOrDefault(push.subs, (PushSubscriptionRecord record) => record.endpoint == endpoint);
			// The cap applies only to new endpoints, so an existing endpoint can still resubscribe
			// when the list is full.
			if (existing == null && push.subs.Count >= PushFile.MaxSubscriptions)
			{
				throw new CommandError(qa.vg.GG(), qa.vg.Hv() + PushFile.MaxSubscriptions.ToString() + qa.vg.HW());
			}
			if (existing != null)
			{
				// The replacement is appended, so a resubscribed endpoint moves to the end of the
				// list but keeps its original createdAt.
				push.subs.Remove(existing);
			}
			push.subs.Add(new PushSubscriptionRecord
			{
				endpoint = endpoint,
				p256dh = p256dh,
				auth = auth,
				label = label,
				kinds = kinds,
				@base = baseUrl,
				server = server,
				createdAt = ((existing != null) ? existing.createdAt : now)
			});
			MarkDirty(DataFile.Push);
			// The label is recorded as the actor, and only the endpoint's host goes into the audit
			// text.
			AddAudit(label, qa.vg.Hw() + EndpointHost(endpoint), string.Empty, qa.vg.DQ(), null);
			return EvlatiaJson.Write(new { success = true, subscriptions = push.subs.Count });
		}

		/// <summary>
		/// Returns FR() for anything that does not parse as an absolute URI.
		/// </summary>
		private static string EndpointHost(string endpoint)
		{
			Uri uri;
			if (!Uri.TryCreate(endpoint, UriKind.Absolute, out uri))
			{
				return qa.vg.FR();
			}
			return uri.Host;
		}

		/// <summary>
		/// Serves one base64url chunk of a cached export job. Index 0 starts or reuses a job, and
		/// later indices must repeat the job's id.
		/// </summary>
		private string ExportChunk(int index, string exportId, long now)
		{
			// A job is discarded 600 seconds after it started, whatever its state.
			if (export != null && now - export.At > 600)
			{
				export = null;
			}
			if (index == 0 && (export == null || (!export.Building && now - export.At > 60)))
			{
				export = StartExport(now);
			}
			if (export == null || (index > 0 && exportId != export.Id))
			{
				throw new CommandError(qa.vg.GZ(), qa.vg.HX());
			}
			// An error is reported once, and the job is cleared so the next index 0 starts fresh.
			if (export.Error != null)
			{
				string error = export.Error;
				export = null;
				throw new CommandError(qa.vg.aS(), qa.vg.Hx() + error);
			}
			byte[] blob = export.Blob;
			if (blob == null)
			{
				// A null blob means the build is still running. The client gets the id and a
				// status to poll with.
				return EvlatiaJson.Write(new { status = qa.vg.HY(), id = export.Id });
			}
			// This is a ceiling division with at least one chunk. For example, 400000 bytes gives
			// 579999 / 180000 = 3 chunks, and index 2 covers offset 360000 for 40000 bytes. An
			// empty blob still gives one empty chunk.
			int chunkCount = Math.Max(1, (blob.Length + 180000 - 1) / 180000);
			if (index >= chunkCount)
			{
				throw new CommandError(qa.vg.GZ(), qa.vg.Hy() + index.ToString() + qa.vg.HZ() + chunkCount.ToString());
			}
			int offset = index * 180000;
			int count = Math.Min(180000, blob.Length - offset);
			// The offset field in the reply carries the chunk index, not the byte offset.
			return EvlatiaJson.Write(new { offset = index, chunks = chunkCount, id = export.Id, data = B64Url.Encode(Bytes.Slice(blob, offset, count)) });
		}

		/// <summary>
		/// Every input is serialized to strings here on the calling thread, so the background
		/// builder works from snapshots. Only push.vapidPrivateRaw is read inside the delegate.
		/// </summary>
		private ReadTask StartExport(long now)
		{
			ReadTask job = new ReadTask
			{
				Id = B64Url.Encode(Bytes.Random(6)),
				At = now
			};
			string head = qa.vg.Hz() + now.ToString(CultureInfo.InvariantCulture) + qa.vg.hA() + JsonConvert.ToString(qa.vg.Bt()) + qa.vg.ha() + events.LastSeq.ToString(CultureInfo.InvariantCulture) + qa.vg.hB() + config.ToWire().ToString(Formatting.None);
			string[] playerParts = players.FileParts();
			string reportsJson = EvlatiaJson.Write(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(reports.reports, (ReportRecord r) => r)));
			string auditJson = EvlatiaJson.Write(audit.entries);
			string[] eventJsons = events.EventJsons();
			string subsJson = new JArray(new List<JObject>(System.Linq.Enumerable.Select(push.subs, (PushSubscriptionRecord s) => JObject.FromObject(s, EvlatiaJson.Serializer)))).ToString(Formatting.None);
			RunInBackground.Invoke(delegate
			{
				// A build exception is stored in job.Error, which ExportChunk then reports to the
				// client.
				try { job.Blob = ExportContainer.Build(head, playerParts, reportsJson, auditJson, eventJsons, subsJson, push.vapidPrivateRaw); } catch (Exception ex) { job.Error = ex.Message; }
			});
			return job;
		}

		/// <summary>
		/// Returns null when args is null or the index is past the end.
		/// </summary>
		private static string Arg(string[] args, int index)
		{
			if (args == null || index >= args.Length)
			{
				return null;
			}
			return args[index];
		}

		/// <summary>
		/// An empty argument is rejected the same way as a missing one.
		/// </summary>
		private static string RequireArg(string[] args, int index, string name)
		{
			string text = Arg(args, index);
			if (string.IsNullOrEmpty(text))
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hb() + name);
			}
			return text;
		}

		/// <summary>
		/// Uses the invariant culture and accepts only a leading sign. For example, "-5" parses,
		/// while " 5", "1,000" and "1.0" are rejected.
		/// </summary>
		private static long ParseLong(string text, string name)
		{
			if (text == null || !long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
			{
				throw new CommandError(qa.vg.Bi(), name + qa.vg.hC());
			}
			return result;
		}

		/// <summary>
		/// A null or empty text returns the fallback without any range check. Otherwise min and max
		/// are inclusive. For example, with 50, 1 and 200, "" gives 50 and "300" throws.
		/// </summary>
		private static int ParseInt(string text, string name, int fallback, int min, int max)
		{
			if (string.IsNullOrEmpty(text))
			{
				return fallback;
			}
			if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
			{
				throw new CommandError(qa.vg.Bi(), name + qa.vg.hC());
			}
			if (result < min || result > max)
			{
				throw new CommandError(qa.vg.Bi(), name + qa.vg.hc() + min.ToString() + qa.vg.aM() + max.ToString());
			}
			return result;
		}

		private static string RequireDigits(string text)
		{
			if (!EvlatiaText.IsDigits(text, 20))
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hD());
			}
			return text;
		}

		/// <summary>
		/// Matching ignores case after lowercasing. Null is compared as an empty string, and
		/// anything outside the three true and three false spellings throws.
		/// </summary>
		private static bool ParseToggle(string text)
		{
			string value = (text ?? string.Empty).ToLowerInvariant();
			if (value == qa.vg.hd() || value == qa.vg.eE() || value == qa.vg.hE())
			{
				return true;
			}
			if (value == qa.vg.he() || value == qa.vg.hF() || value == qa.vg.bB())
			{
				return false;
			}
			throw new CommandError(qa.vg.Bi(), qa.vg.hf());
		}

		/// <summary>
		/// Only a FormatException is mapped to CommandError, with the argument name in the message.
		/// </summary>
		private static string DecodeArg(string text, string name)
		{
			try
			{
				return B64Url.DecodeText(text);
			}
			catch (FormatException ex)
			{
				throw new CommandError(qa.vg.Bi(), name + qa.vg.hG() + ex.Message + qa.vg.EP());
			}
		}

		private static JObject DecodeJsonArg(string text)
		{
			string json = DecodeArg(text, qa.vg.gN());
			// The size check runs on the decoded text before parsing and uses the GG() error code
			// instead of Bi().
			if (json.Length > 65536)
			{
				throw new CommandError(qa.vg.GG(), qa.vg.hg());
			}
			JToken token;
			try
			{
				token = EvlatiaJson.Parse(json);
			}
			catch (JsonException ex)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hH() + EvlatiaText.Clip(ex.Message, 160));
			}
			JObject parsed = token as JObject;
			if (!(token is JObject))
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hh());
			}
			return parsed;
		}

		/// <summary>
		/// A missing key or JSON null gives the fallback. Numbers and other non-string types are
		/// rejected rather than converted.
		/// </summary>
		private static string ReadString(JObject json, string key, string fallback)
		{
			JToken token = json[key];
			if (token == null || token.Type == JTokenType.Null)
			{
				return fallback;
			}
			if (token.Type != JTokenType.String)
			{
				throw new CommandError(qa.vg.Bi(), key + qa.vg.hI());
			}
			return (string)token;
		}

		public EvlatiaCore.ChatModFile ChatMod => chatMod;

		/// <summary>
		/// Null when the host does not implement IChatModHost, in which case native mutes are
		/// skipped.
		/// </summary>
		private IChatModHost ChatHost => host as IChatModHost;

		private void LoadChatMod()
		{
			chatMod = store.Load(DataFile.ChatMod, (string json) => EvlatiaJson.Read<EvlatiaCore.ChatModFile>(json), () => new EvlatiaCore.ChatModFile());
			// Repair runs on every load, including the default file created when nothing is
			// stored.
			chatMod.Repair();
		}

		private string ChatModJson()
		{
			return EvlatiaJson.Write(chatMod);
		}

		private void TickChatMod(long now)
		{
			if (chatMod != null)
			{
				List<EvlatiaCore.ChatMute> expired = null;
				// Expired mutes are collected first, because removing them inside this foreach
				// would invalidate the enumerator.
				foreach (EvlatiaCore.ChatMute mute in chatMod.mutes)
				{
					if (mute.expiresAt.HasValue && mute.expiresAt.Value <= now)
					{
						(expired ?? (expired = new List<EvlatiaCore.ChatMute>())).Add(mute);
					}
				}
				if (expired != null)
				{
					foreach (EvlatiaCore.ChatMute expiredMute in expired)
					{
						chatMod.mutes.Remove(expiredMute);
						// Each expiry releases the native mute, emits the hi() event with change
						// hj(), and audits with hJ() as the actor. The file is marked dirty once
						// per tick.
						ReleaseNativeMute(expiredMute);
						EmitEvent(qa.vg.hi(), new EvlatiaCore.MutedData
						{
							userId = expiredMute.steamId,
							name = expiredMute.name,
							reason = expiredMute.reason,
							by = qa.vg.hJ(),
							expiresAt = expiredMute.expiresAt,
							change = qa.vg.hj()
						});
						AddAudit(qa.vg.hJ(), qa.vg.hK() + expiredMute.steamId, qa.vg.hk() + (string.IsNullOrEmpty(expiredMute.reason) ? qa.vg.hL() : expiredMute.reason) + qa.vg.EP(), qa.vg.hJ(), null);
					}
					MarkDirty(DataFile.ChatMod);
				}
				if (now >= chatModNextPruneAt)
				{
					// Pruning runs at most every 10 seconds and uses the same 30-second window
					// that FilterChat uses to throttle notices.
					chatModNextPruneAt = now + 10;
					PruneTimestamps(muteNoticeAt, now, 30L);
				}
			}
		}

		/// <summary>
		/// Only the first mute with a matching steamId decides. If it has expired, null is returned
		/// without checking later entries. A mute with no expiry never lapses, and one with
		/// expiresAt equal to now counts as expired, matching TickChatMod.
		/// </summary>
		private EvlatiaCore.ChatMute ActiveMute(string steamId, long now)
		{
			if (chatMod == null || steamId == null)
			{
				return null;
			}
			foreach (EvlatiaCore.ChatMute mute in chatMod.mutes)
			{
				if (mute.steamId == steamId)
				{
					if (!mute.expiresAt.HasValue || mute.expiresAt.Value > now)
					{
						return mute;
					}
					return null;
				}
			}
			return null;
		}

		private void ReleaseNativeMute(EvlatiaCore.ChatMute mute)
		{
			if (!mute.native)
			{
				return;
			}
			// The flag is cleared before the host call, so it stays cleared even if the host
			// throws. Callers are responsible for MarkDirty.
			mute.native = false;
			IChatModHost chatHost = ChatHost;
			if (chatHost != null)
			{
				try
				{
					chatHost.SetChatMute(mute.steamId, false);
				}
				catch (Exception ex)
				{
					host.Warn(qa.vg.hl() + mute.steamId + qa.vg.Cn() + ex.Message);
				}
			}
		}

		private void ApplyNativeMute(EvlatiaCore.ChatMute mute)
		{
			IChatModHost chatHost = ChatHost;
			if (chatHost != null)
			{
				try
				{
					// The flag is set, and the file marked dirty, only when the host reports
					// success and the flag was not already set.
					if (chatHost.SetChatMute(mute.steamId, true) && !mute.native)
					{
						mute.native = true;
						MarkDirty(DataFile.ChatMod);
					}
				}
				catch (Exception ex)
				{
					host.Warn(qa.vg.hM() + mute.steamId + qa.vg.Cn() + ex.Message);
				}
			}
		}

		/// <summary>
		/// Catches every exception, so a failure while reapplying a mute only logs a warning.
		/// </summary>
		private void ReapplyChatMute(string steamId)
		{
			try
			{
				EvlatiaCore.ChatMute chatMute = ActiveMute(steamId, host.Now);
				if (chatMute != null)
				{
					ApplyNativeMute(chatMute);
				}
			}
			catch (Exception ex)
			{
				host.Warn(qa.vg.hm() + ex.Message);
			}
		}

		private static string MuteNotice(EvlatiaCore.ChatMute mute, long now)
		{
			if (!mute.expiresAt.HasValue)
			{
				return qa.vg.hN();
			}
			// Rounds the remaining time up to whole minutes, with a minimum of 1. For example, 61
			// seconds left gives (61 + 59) / 60 = 2, and 0 seconds gives 1.
			long minutes = Math.Max(1L, (mute.expiresAt.Value - now + 59) / 60);
			return qa.vg.hn() + minutes.ToString() + qa.vg.hO();
		}

		/// <summary>
		/// Returns true when the message is blocked. An inactive core or a non-digit userId returns
		/// false before anything is recorded.
		/// </summary>
		public bool ChatModHook(string userId, string name, int channel, string message, string color = null)
		{
			if (!Active)
			{
				return false;
			}
			if (!EvlatiaText.IsDigits(userId, 20))
			{
				return false;
			}
			bool blocked;
			try
			{
				blocked = FilterChat(userId, channel, message ?? string.Empty);
			}
			catch (Exception ex)
			{
				// If filtering fails, the message is let through. The warning is logged at most
				// once per 60 seconds, and now stays 0 if host.Now also throws.
				blocked = false;
				long now = 0;
				try
				{
					now = host.Now;
				}
				catch (Exception)
				{
				}
				if (now - chatModLastFaultAt >= 60L)
				{
					chatModLastFaultAt = now;
					try
					{
						host.Warn(qa.vg.ho() + ex);
					}
					catch (Exception)
					{
					}
				}
			}
			if (!blocked)
			{
				HandleChat(userId, name, channel, message, color);
			}
			return blocked;
		}

		private bool FilterChat(string steamId, int channel, string message)
		{
			long now = host.Now;
			// Every message is recorded in chatHistory, clipped to 1000 characters, before the
			// mute decision. The action is hi() when muted and eC() otherwise.
			string text = EvlatiaText.Clip(message, 1000);
			EvlatiaCore.ChatMute chatMute = ActiveMute(steamId, now);
			chatHistory.Add(steamId, new EvlatiaCore.ChatLine
			{
				ts = now,
				channel = channel,
				message = text,
				action = ((chatMute != null) ? qa.vg.hi() : qa.vg.eC())
			});
			if (chatMute == null)
			{
				return false;
			}
			long lastNoticeAt;
			// A muted player gets the notice at most once per 30 seconds, but every message is
			// blocked.
			if (!muteNoticeAt.TryGetValue(steamId, out lastNoticeAt) || now - lastNoticeAt >= 30L)
			{
				muteNoticeAt[steamId] = now;
				host.SendChat(steamId, MuteNotice(chatMute, now));
			}
			return true;
		}

		/// <summary>
		/// Returns null when the command matches none of the handled names.
		/// </summary>
		private string ChatModCommand(string command, string[] args, long now)
		{
			if (command == qa.vg.hP())
			{
				// Lists only active mutes. Non-native ones come first, then they are ordered by
				// expiry with permanent mutes last (long.MaxValue), then by creation time.
				return EvlatiaJson.Write(new { mutes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(chatMod.mutes, (ChatMute m) => !m.expiresAt.HasValue || m.expiresAt.Value > now), (ChatMute m) => (m.native ? 1 : 0)), (ChatMute m) => m.expiresAt ?? long.MaxValue), (ChatMute m) => m.ts)) });
			}
			if (command == qa.vg.hp())
			{
				string steamId = RequireSteamId(Arg(args, 0));
				int limit = ParseInt(Arg(args, 1), qa.vg.GY(), 50, 1, 200);
				return EvlatiaJson.Write(new { steamId, lines = chatHistory.Get(steamId, limit) });
			}
			if (command == qa.vg.hQ())
			{
				return MutePlayer(DecodeJsonArg(RequireArg(args, 0, qa.vg.gN())), now);
			}
			if (command == qa.vg.hq())
			{
				string targetId = RequireSteamId(Arg(args, 0));
				string by = DecodeArg(RequireArg(args, 1, qa.vg.hr()), qa.vg.hr()).Trim();
				// The actor name is decoded and trimmed and must be 1 to 64 characters long.
				if (by.Length == 0 || by.Length > 64)
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.hS());
				}
				EvlatiaCore.ChatMute chatMute = System.Linq.Enumerable.FirstOrDefault(chatMod.mutes, (EvlatiaCore.ChatMute m) => m.steamId == targetId);
				if (chatMute != null)
				{
					chatMod.mutes.Remove(chatMute);
					ReleaseNativeMute(chatMute);
					MarkDirty(DataFile.ChatMod);
					EmitEvent(qa.vg.hi(), new EvlatiaCore.MutedData
					{
						userId = chatMute.steamId,
						name = chatMute.name,
						reason = chatMute.reason,
						by = by,
						expiresAt = chatMute.expiresAt,
						change = qa.vg.hs()
					});
				}
				// Removing a player who has no mute still succeeds, with removed set to false.
				return EvlatiaJson.Write(new { success = true, removed = chatMute != null });
			}
			if (command == qa.vg.hR())
			{
				string recipientId = RequireSteamId(Arg(args, 0));
				string body = DecodeArg(RequireArg(args, 1, qa.vg.gH()), qa.vg.gH()).Trim();
				// The trimmed body must be 1 to 300 characters, and it is sent with the hU()
				// prefix.
				if (body.Length == 0 || body.Length > 300)
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.hT() + 300.ToString() + qa.vg.ht());
				}
				string messageText = qa.vg.hU() + body;
				bool delivered = host.SendChat(recipientId, FormatReply(messageText));
				// Undelivered text is queued in the player's pending list with reportId 0. The
				// oldest entry is dropped once the list exceeds PerPlayerListLimit.
				if (!delivered)
				{
					PlayerRecord recipient = players.GetOrCreate(recipientId);
					recipient.pending.Add(new PendingMessage
					{
						ts = now,
						reportId = 0,
						text = messageText
					});
					if (recipient.pending.Count > PerPlayerListLimit)
					{
						recipient.pending.RemoveAt(0);
					}
					MarkDirty(DataFile.Players);
				}
				return EvlatiaJson.Write(new { success = true, delivered });
			}
			return null;
		}

		private static string RequireSteamId(string text)
		{
			if (!EvlatiaText.IsSteamId64(text))
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hu());
			}
			return text;
		}

		/// <summary>
		/// The duration key must be present. JSON null means a permanent mute; otherwise it is a
		/// number of seconds from now.
		/// </summary>
		private string MutePlayer(JObject body, long now)
		{
			string id = ReadString(body, qa.vg.hV(), null);
			if (!EvlatiaText.IsSteamId64(id))
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hu());
			}
			string givenName = ReadString(body, qa.vg.Fd(), string.Empty);
			if (givenName.Length > 128)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hv());
			}
			string reason = ReadString(body, qa.vg.gO(), string.Empty);
			if (reason.Length > 200)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hW() + 200.ToString() + qa.vg.ht());
			}
			string by = ReadString(body, qa.vg.hr(), null);
			if (string.IsNullOrEmpty(by) || by.Length > 64)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hS());
			}
			JToken durationToken = body[qa.vg.hw()];
			if (durationToken == null)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.hX());
			}
			long? expiresAt = null;
			if (durationToken.Type != JTokenType.Null)
			{
				long seconds = ReadLong(durationToken, qa.vg.hw());
				// The limits are 60 seconds and 31622400 seconds, which is 366 × 86400. For
				// example, 3600 at now = 1000 gives expiresAt = 4600.
				if (seconds < 60 || seconds > 31622400)
				{
					throw new CommandError(qa.vg.Bi(), qa.vg.hx() + 60.ToString() + qa.vg.aM() + 31622400.ToString() + qa.vg.hY());
				}
				expiresAt = now + seconds;
			}
			EvlatiaCore.ChatMute existing = System.Linq.Enumerable.FirstOrDefault(chatMod.mutes, (EvlatiaCore.ChatMute m) => m.steamId == id);
			// The 5000-mute cap applies only to new players. Re-muting someone already in the list
			// replaces their entry.
			if (existing == null && chatMod.mutes.Count >= 5000)
			{
				throw new CommandError(qa.vg.Bi(), qa.vg.Hv() + 5000.ToString() + qa.vg.hy());
			}
			PlayerRecord playerRecord = players.Get(id);
			// A name known from the player record takes precedence over the name sent in the body.
			string knownName = ((playerRecord != null) ? playerRecord.LastName() : string.Empty);
			EvlatiaCore.ChatMute chatMute = new EvlatiaCore.ChatMute
			{
				steamId = id,
				name = ((knownName.Length > 0) ? knownName : givenName),
				reason = reason,
				by = by,
				ts = now,
				expiresAt = expiresAt,
				native = (existing != null && existing.native)
			};
			if (existing != null)
			{
				chatMod.mutes.Remove(existing);
			}
			chatMod.mutes.Add(chatMute);
			ApplyNativeMute(chatMute);
			MarkDirty(DataFile.ChatMod);
			EmitEvent(qa.vg.hi(), new EvlatiaCore.MutedData
			{
				userId = id,
				name = chatMute.name,
				reason = reason,
				by = by,
				expiresAt = expiresAt,
				change = qa.vg.hZ()
			});
			return EvlatiaJson.Write(new { success = true, mute = chatMute });
		}
	}
}
