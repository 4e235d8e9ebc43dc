/*
 * Merges the local budget database with one encrypted copy kept on an HTTPS sync service, and
 * draws a spinning indicator for a running sync. SyncClient downloads the copy, strips fields that
 * belong to a single machine through Shared, and passes baseline, local and remote snapshots to
 * SyncMerge.Compare for a three-way merge. When the merge succeeds and differs from the download,
 * it is validated, packed with the password and uploaded with If-Match set to the downloaded ETag,
 * so a concurrent writer makes the upload fail rather than be overwritten. SyncMerge works on the
 * parsed JSON of each snapshot, merging objects by key and id-bearing record lists by id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarteFen
{
	public sealed class SyncClient : IDisposable
	{
		/// <summary>
		/// 8388608 is 8 × 1024 × 1024 bytes, and it caps both the buffered download and the
		/// encrypted upload.
		/// </summary>
		const int MaxBytes = 8388608;
		readonly HttpClient http;
		readonly Uri endpoint;
		readonly string credential;
		readonly string password;

		public SyncClient(Uri endpoint, string credential, string password)
		{
			// The endpoint must be an absolute HTTPS address with no user info, query or fragment,
			// the credential must be 32 hex digits, a dot and 64 hex digits, and the password must
			// have at least 9 characters.
			if (endpoint == null || !endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo != "" || endpoint.Query != "" || endpoint.Fragment != "")
				throw new ArgumentException("Zadej HTTPS adresu synchronizační služby.");
			if (!Regex.IsMatch(credential ?? "", "\\A[a-f0-9]{32}\\.[a-f0-9]{64}\\z"))
				throw new ArgumentException("Neplatný přístupový klíč synchronizace.");
			if (string.IsNullOrWhiteSpace(password) || password.Length < 9)
				throw new ArgumentException("Synchronizační heslo musí mít alespoň 9 znaků.");
			this.endpoint = endpoint;
			this.credential = credential;
			this.password = password;
			// With redirects off, a 3xx reply is not followed and Exchange reports it as a failed
			// HTTP status.
			http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, SslProtocols = SslProtocols.Tls12 });
			http.Timeout = TimeSpan.FromSeconds(45);
			// A response body longer than MaxBytes makes reading the content fail instead of being
			// buffered.
			http.MaxResponseContentBufferSize = MaxBytes;
		}

		/// <summary>
		/// A null baseline means a first sync. When the merge has conflicts, the result carries
		/// them with null Data and nothing is uploaded.
		/// </summary>
		public async Task<SyncMergeResult> Exchange(Database baseline, Database local)
		{
			Database current = Shared(local), remote;
			EntityTagHeaderValue etag;
			bool empty = false;
			using (HttpRequestMessage request = Request(HttpMethod.Get))
			using (HttpResponseMessage response = await Send(request, "Stažení").ConfigureAwait(false))
			{
				if (response.StatusCode == HttpStatusCode.UpgradeRequired) throw new IOException("Server vyžaduje novější verzi Rozpočítána.");
				if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Přihlášení k synchronizaci vypršelo nebo bylo odvoláno.");
				if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent) throw new IOException("Stažení synchronizace selhalo (HTTP " + (int)response.StatusCode + ").");
				etag = response.Headers.ETag;
				// The revision must be a strong ETag of 1 to 18 quoted decimal digits, because it
				// is sent back unchanged as If-Match on the upload.
				if (etag == null || etag.IsWeak || !Regex.IsMatch(etag.Tag, "^\"[0-9]{1,18}\"$")) throw new IOException("Server nevrátil platnou revizi.");
				if (response.StatusCode == HttpStatusCode.NoContent)
				{
					// A 204 after an earlier sync means the server lost data this machine already
					// synced, so it is refused rather than merged as empty.
					if (baseline != null) throw new IOException("Na serveru chybí dříve synchronizovaná data.");
					remote = Shared(new Database()); empty = true;
				}
				else
				{
					string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					// The envelope is parsed only to check its format marker before
					// BackupCodec.Unpack decrypts the same JSON with the password.
					CipherEnvelope encrypted = Logic.Json().Deserialize<CipherEnvelope>(json);
					if (encrypted == null || encrypted.format != "GarteFenEncrypted") throw new InvalidDataException("Server nevrátil šifrovaná data.");
					remote = Shared(BackupCodec.Unpack(json, password));
				}
			}
			// With no baseline, the common base is an empty database, so a field added on both
			// sides with different values becomes a conflict.
			Database commonBase = baseline == null ? Shared(new Database()) : Shared(baseline);
			SyncMergeResult merge = SyncMerge.Compare(commonBase, current, remote);
			if (merge.Data == null) return merge;
			SyncClient.ValidateSyncedVaults(merge.Data);
			// When the merge equals the downloaded copy, the upload is skipped and the server
			// revision does not change. An empty server always gets the upload, or the baseline
			// saved after this sync would meet 204 next time and fail as missing data.
			if (!empty && Logic.Encode(Shared(merge.Data)) == Logic.Encode(remote)) return merge;
			// The 8 MB limit is checked on the UTF-8 bytes of the encrypted text, which is the
			// body that is actually sent.
			byte[] payload = Encoding.UTF8.GetBytes(BackupCodec.Pack(merge.Data, password));
			if (payload.Length > MaxBytes) throw new IOException("Šifrovaná data přesahují limit synchronizace 8 MB.");
			using (HttpRequestMessage request = Request(HttpMethod.Put))
			{
				request.Headers.IfMatch.Add(etag);
				request.Content = new ByteArrayContent(payload);
				request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
				using (HttpResponseMessage response = await Send(request, "Odeslání").ConfigureAwait(false))
				{
					// 412 means the server revision changed after the download, so the merge was
					// based on stale remote data.
					if (response.StatusCode == HttpStatusCode.PreconditionFailed) throw new IOException("Jiný počítač mezitím uložil změny. Spusť synchronizaci znovu.");
					if (response.StatusCode != HttpStatusCode.NoContent) throw new IOException("Odeslání synchronizace selhalo (HTTP " + (int)response.StatusCode + ").");
				}
			}
			return merge;
		}

		/// <summary>
		/// Each vault key must be a 32-hex GUID in "N" form. 5592408 is the Base64 length of
		/// 4194304 bytes (ceil(4194304 / 3) × 4), so text that fits the character limit can still
		/// decode past it and is checked again after decoding.
		/// </summary>
		static internal void ValidateSyncedVaults(Database data)
		{
			foreach (KeyValuePair<string, string> item in data.encryptedVaults)
			{
				Guid ignored;
				if (!Guid.TryParseExact(item.Key, "N", out ignored) || item.Value == null || item.Value.Length > 5592408) throw new InvalidDataException("Neplatný soubor trezoru v synchronizaci.");
				byte[] stored = Convert.FromBase64String(item.Value);
				// The length test runs first, so at least 128 bytes exist before the first 19 are
				// read for the header.
				if (stored.Length < 128 || stored.Length > 4194304 || !Encoding.ASCII.GetString(stored, 0, 19).StartsWith("ROZPOCITANO-VAULT/")) throw new InvalidDataException("Neplatný formát šifrovaného trezoru.");
			}
		}

		/// <summary>
		/// Blanks the selection, owner, profile, mail, auto-backup and history fields, so
		/// differences in them never count as changes or conflicts. The selection is reset to the
		/// first project's id, or to "" when there are none.
		/// </summary>
		static Database Shared(Database data)
		{
			Database result = Logic.Clone(data);
			result.encryptedVaults = result.encryptedVaults ?? new Dictionary<string, string>();
			result.selected = result.projects.Count == 0 ? "" : result.projects.First().id;
			result.ownerSubject = "";
			result.profileName = "";
			result.mail = new MailSettings();
			result.auto = new AutoBackupSettings();
			result.history.Clear();
			return result;
		}

		HttpRequestMessage Request(HttpMethod method)
		{
			// Each request carries protocol version 2 and the credential as a bearer token in a
			// custom header.
			return new HttpRequestMessage(method, endpoint) { Headers = { { "X-Rozpocitano-Sync-Version", "2" }, { "X-Rozpocitano-Authorization", "Bearer " + credential } } };
		}

		/// <summary>
		/// Transport failures become IOExceptions named after the operation. The connection code is
		/// the WebException status when there is one, and otherwise the type name of the root
		/// exception. A timeout from HttpClient arrives as TaskCanceledException.
		/// </summary>
		async Task<HttpResponseMessage> Send(HttpRequestMessage request, string operation)
		{
			try { return await http.SendAsync(request).ConfigureAwait(false); }
			catch (HttpRequestException exception)
			{
				Exception root = exception.GetBaseException();
				WebException web = exception.InnerException as WebException;
				string code = web == null ? root.GetType().Name : web.Status.ToString();
				throw new IOException(operation + " se nepodařilo připojit k serveru. Kód připojení: " + code + ".", exception);
			}
			catch (TaskCanceledException exception) { throw new IOException(operation + " překročilo časový limit připojení.", exception); }
		}

		public void Dispose() { http.Dispose(); }
	}

	/// <summary>
	/// Data is set only when Conflicts is empty, and Conflicts holds the JSON paths that both sides
	/// changed differently.
	/// </summary>
	public sealed class SyncMergeResult {
		public Database Data { get; internal set; }
		public readonly List<string> Conflicts = new List<string>();
	}

	public static class SyncMerge {
		/// <summary>
		/// The sentinel marks an absent key, so it can be told apart from a key whose JSON value is
		/// null.
		/// </summary>
		static readonly object Missing = new object();
		/// <summary>
		/// These fields are removed from baseline and remote, taken from local alone, and added
		/// back after the merge.
		/// </summary>
		static readonly HashSet<string> LocalFields = new HashSet<string> { "ownerSubject", "profileName", "selected", "mail", "auto", "history" };

		public static SyncMergeResult Compare(Database baseline, Database local, Database remote)
		{
			if (baseline == null || local == null || remote == null) throw new ArgumentNullException("Snapshots must be provided.");
			SyncMergeResult result = new SyncMergeResult();
			JavaScriptSerializer serializer = Logic.Json();
			// Each snapshot is encoded and parsed back into dictionaries, lists and scalars, so
			// the merge works the same on every field.
			IDictionary<string, object> b = (IDictionary<string, object>)serializer.DeserializeObject(Logic.Encode(baseline));
			IDictionary<string, object> l = (IDictionary<string, object>)serializer.DeserializeObject(Logic.Encode(local));
			IDictionary<string, object> r = (IDictionary<string, object>)serializer.DeserializeObject(Logic.Encode(remote));
			foreach (string name in LocalFields) { b.Remove(name); r.Remove(name); }
			Dictionary<string, object> machineFields = LocalFields.Where(l.ContainsKey).ToDictionary(key => key, key => l[key]);
			foreach (string name in machineFields.Keys) l.Remove(name);
			IDictionary<string, object> merged = (IDictionary<string, object>)Merge(b, l, r, "", result.Conflicts);
			if (result.Conflicts.Count > 0) return result;
			foreach (KeyValuePair<string, object> field in machineFields) merged.Add(field.Key, field.Value);
			Database data = serializer.Deserialize<Database>(serializer.Serialize(merged));
			// If the merge removed the selected project, the selection falls back to the first
			// project, or to "" when none remain.
			if (!data.projects.Any(project => project.id == data.selected)) data.selected = data.projects.Count == 0 ? "" : data.projects[0].id;
			// Data that passes the merge but fails validation is reported as a conflict on the
			// result data rather than thrown.
			try { Logic.Validate(data); }
			catch (Exception exception) { result.Conflicts.Add("Výsledná data: " + exception.Message); return result; }
			result.Data = data;
			return result;
		}

		static object At(IDictionary<string, object> map, string key) { object value; return map.TryGetValue(key, out value) ? value : Missing; }
		/// <summary>
		/// Reference equality treats two Missing values as equal. Missing never equals a present
		/// value, and present values are compared by their encoded JSON.
		/// </summary>
		static bool Same(object a, object b) { return ReferenceEquals(a, b) || (a != Missing && b != Missing && Logic.Encode(a) == Logic.Encode(b)); }

		static object Merge(object baseline, object local, object remote, string path, List<string> conflicts)
		{
			// For example, with base 1, local 1 and remote 2 the result is 2. With base 1, local 3
			// and remote 3 the result is 3. Only base 1, local 3 and remote 2 goes on to the
			// structural rules below.
			if (Same(local, remote) || Same(baseline, remote)) return local;
			if (Same(baseline, local)) return remote;
			IDictionary<string, object> bm = baseline as IDictionary<string, object>, lm = local as IDictionary<string, object>, rm = remote as IDictionary<string, object>;
			if (bm != null && lm != null && rm != null)
			{
				Dictionary<string, object> result = new Dictionary<string, object>();
				// A key deleted on one side and unchanged on the other merges to Missing and is
				// left out of the result.
				foreach (string key in bm.Keys.Concat(lm.Keys).Concat(rm.Keys).Distinct())
				{
					object value = Merge(At(bm, key), At(lm, key), At(rm, key), path + "/" + key, conflicts);
					if (value != Missing) result.Add(key, value);
				}
				return result;
			}
			IDictionary<string, object> baseRecords, localRecords, remoteRecords;
			// Lists whose items are all objects with unique, non-empty string ids merge record by
			// record, in local order first, then remote-only ids, then baseline-only ids.
			if (Index(baseline, out baseRecords) && Index(local, out localRecords) && Index(remote, out remoteRecords))
			{
				List<object> result = new List<object>();
				foreach (string key in localRecords.Keys.Concat(remoteRecords.Keys).Concat(baseRecords.Keys).Distinct())
				{
					object value = Merge(At(baseRecords, key), At(localRecords, key), At(remoteRecords, key), path + "/" + key, conflicts);
					if (value != Missing) result.Add(value);
				}
				return result.ToArray();
			}
			// Logic.Validate recomputes these two fields (the version is raised to what the data
			// uses, the categories take in those of the items), so both sides changing them is no
			// conflict: the higher version wins, and the category lists merge as sets, where a
			// category removed on one side stays removed.
			if (path == "/version" && local is int && remote is int) return Math.Max((int)local, (int)remote);
			if (Regex.IsMatch(path, "^/projects/[^/]+/categories$") && local is IList && remote is IList)
			{
				IList bl = baseline as IList ?? new object[0], ll = (IList)local, rl = (IList)remote;
				// Example: base [a, b], local [a, c], remote [b, d] gives [c, d]. a was removed
				// remotely, b was removed locally, and c and d were each added on one side.
				return ll.Cast<object>().Where(item => rl.Contains(item) || !bl.Contains(item)).Concat(rl.Cast<object>().Where(item => !ll.Contains(item) && !bl.Contains(item))).ToArray();
			}
			// Local is returned so the recursion goes on and gathers every conflicting path, with
			// the root shown as "/".
			conflicts.Add(path.Length == 0 ? "/" : path);
			return local;
		}

		/// <summary>
		/// Returns false for a non-list, for an item that is not an object, or for a missing, empty
		/// or duplicate id, and Merge then treats the list as one value. An empty list indexes to
		/// no records.
		/// </summary>
		static bool Index(object value, out IDictionary<string, object> records)
		{
			records = new Dictionary<string, object>();
			IList list = value as IList;
			if (list == null) return false;
			foreach (object item in list)
			{
				IDictionary<string, object> map = item as IDictionary<string, object>;
				if (map == null) return false;
				string id = At(map, "id") as string;
				if (string.IsNullOrEmpty(id) || records.ContainsKey(id)) return false;
				records.Add(id, item);
			}
			return true;
		}
	}

	/// <summary>
	/// While Running is set, the button is drawn as a green 260° arc starting at Angle degrees
	/// beside its text, so changing Angle and repainting turns the arc. Otherwise it paints
	/// normally.
	/// </summary>
	sealed class SyncIndicator : NiceButton {
		public bool Running;
		public int Angle;
		protected override void OnPaint(PaintEventArgs e)
		{
			if (!Running) { base.OnPaint(e); return; }
			e.Graphics.Clear(Theme.ParentSurface(this));
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// The 16-pixel arc is centred vertically, so for example a height of 40 places it at y
			// = 12.
			using (Pen pen = new Pen(Color.MediumSeaGreen, 3)) e.Graphics.DrawArc(pen, 12, (Height - 16) / 2, 16, 16, Angle, 260);
			TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(38, 0, Width - 42, Height), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
		}
	}

	/// <summary>
	/// Holds the single dark-theme flag as a serializable object.
	/// </summary>
	public class ThemePreference {
		public bool dark;
	}
}
