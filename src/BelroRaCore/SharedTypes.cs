/*
 * Declares shared enums, limit constants, a coordinate struct and the interfaces that core code
 * calls for game state, chat, HTTP, relay transport, and the push and Steam queues. There is no
 * logic here: callers supply the implementations, and the constant classes set caps and time
 * windows for reports, signs and replies.
 */
namespace Oxide.Plugins.BelroRaCore {
	/// <summary>
	/// The members take implicit values 0, 1 and 2, so reordering them changes the number seen by
	/// any code that stores or compares the int.
	/// </summary>
	public enum AvatarOutcome : int {
		Ok,
		NoPicture,
		Retry,
	}
	/// <summary>
	/// These are const fields, so their values are compiled into each use site, and code that
	/// references them must be rebuilt after a change.
	/// </summary>
	public static class BugLimits {
		public const int MaxReports = 2000;
		public const int MaxMessages = 100;
		public const int MessageMax = 900;
		/// <summary>
		/// ListDefault (50) is kept below ListMax (200).
		/// </summary>
		public const int ListDefault = 50;
		public const int ListMax = 200;
		public const int OpenPerPlayer = 5;
		public const int PreviewMax = 160;
		public const int NameMax = 64;
		public const int WhoMax = 64;
		public const int ReplyGapSec = 10;
		public const int PlayerMessagesPerDay = 40;
		public const int ReportsPerHour = 120;
		public const int NoticesPerReport = 5;
		public const int WebhooksInFlight = 4;
		/// <summary>
		/// 2592000 seconds is 30 days (30 × 86400).
		/// </summary>
		public const long ImportOpenSec = 2592000;
	}
	/// <summary>
	/// The members are numbered implicitly from State = 0 to Bugs = 10, so inserting a member
	/// shifts every value after it.
	/// </summary>
	public enum DataFile : int {
		State,
		Players,
		Reports,
		Audit,
		Events,
		Push,
		Steam,
		Avatars,
		ChatMod,
		Shop,
		Bugs,
	}
	/// <summary>
	/// A default value has X and Y equal to zero and Infinity false.
	/// </summary>
	public struct EcPoint {
		public System.Numerics.BigInteger X;
		public System.Numerics.BigInteger Y;
		public bool Infinity;
	}
	public interface IAvatarHttp {
		void Get(string url, System.Action<int, string> done);
	}
	public interface IBugsUi {
		void BugChanged(string steamId, int bugId);
	}
	public interface IChatModHost {
		bool SetChatMute(string steamId, bool on);
	}
	public interface IMapSource {
		MapWorld ReadWorld();
		System.Collections.Generic.List<MapMonument> ReadMonuments();
		int OnlineCount();
		System.Collections.Generic.List<MapPlayer> ReadPlayers(int max);
		MapRenderResult Render(int oceanMargin, float scale);
	}
	public interface IEvlatiaHost {
		long Now {
			get;
		}
		string Framework {
			get;
		}
		string ServerName {
			get;
		}
		void WriteLine(string line);
		bool SendChat(string steamId, string text);
		ServerSample GetSample();
		void Log(string message);
		void Warn(string message);
		void SaveConfig(EvlatiaConfig config);
		bool RunServerCommand(string command);
	}
	public interface IPushWorker {
		void Enqueue(PushJob job);
		bool WaitIdle(int timeoutMs);
	}
	public interface IRelayExecutor {
		string Run(string command);
	}
	public interface IRelayLinkHost {
		long NowMs {
			get;
		}
		bool SendFrame(string frame);
		bool PostCommand(RelayCommandWork work);
		void PostNotice(RelayNotice notice);
		void Log(string message);
	}
	public interface IRelayTransport {
		void Start();
		bool Send(string frame);
		void Reconnect();
		void Stop();
		string Mode {
			get;
		}
	}
	public interface IRelayTransportSink {
		void OnConnected();
		void OnFrame(string frame);
		void OnDisconnected();
	}
	public interface ISignGame {
		byte[] ReadImage(ulong entityId, uint crc, int face, int fileType);
		long CurrentCrc(ulong entityId, int face);
		bool ClearFace(ulong entityId, int face);
	}
	public interface IStaffGame {
		System.Collections.Generic.List<StaffUser> ReadStaff(int max);
	}
	public interface ISteamWorker {
		void Enqueue(SteamJob job);
	}
	public interface IWorldGame {
		WorldNow ReadWorldNow();
		System.Collections.Generic.List<MapEventItem> ReadEvents(int max, out int total);
	}
	public enum NoisePattern : int {
		KK,
		IKpsk1,
	}
	public static class EvlatiaInfo {
		public const string Version = "1.10.0";
		public const int Protocol = 1;
		public const string Prefix = "[evlatia] ";
		/// <summary>
		/// 262144 bytes is 256 KiB.
		/// </summary>
		public const int MaxReplyBytes = 262144;
	}
	/// <summary>
	/// As with DataFile, the numbering is implicit from 0, so new members belong at the end if the
	/// numbers must stay the same.
	/// </summary>
	public enum PerfArea : int {
		Runner,
		Timers,
		Tick,
		TickStore,
		RelayPump,
		RelayCommand,
		Command,
		LogHook,
		LogHookOffThread,
		Chat,
		ChatCommand,
		Death,
		EntityKill,
		Sign,
		SignDrain,
		Connect,
		Disconnect,
		Report,
		Ban,
		Save,
		BugUi,
	}
	public struct SignImageInfo {
		public string ContentType;
		public int? Width;
		public int? Height;
	}
	public static class SignLimits {
		public const int MaxRecords = 300;
		public const int MaxPerPainter = 100;
		/// <summary>
		/// 2097152 bytes is 2 MiB, and at ChunkBytes (180000) per chunk an image of that size fills
		/// ceil(2097152 / 180000) = 12 chunks.
		/// </summary>
		public const int MaxImageBytes = 2097152;
		/// <summary>
		/// 50331648 bytes is 48 MiB, or 24 images at MaxImageBytes, and it is typed long, unlike
		/// the int caps.
		/// </summary>
		public const long MaxTotalBytes = 50331648;
		public const int ChunkBytes = 180000;
		public const int PageDefault = 60;
		public const int PageMax = 200;
		public const long CoalesceSec = 30;
		/// <summary>
		/// 86400 seconds is one day.
		/// </summary>
		public const long DestroyedKeepSec = 86400;
		public const int ReadsPerDrain = 4;
		public const int BytesPerDrain = 4194304;
		public const int ValidatePerTick = 50;
		public const long IndexEverySec = 10;
		/// <summary>
		/// 67108864 bytes is 64 MiB, which is 16 times BytesPerDrain (4 MiB).
		/// </summary>
		public const long MaxDiskQueueBytes = 67108864;
	}
	public enum ZoneSource : int {
		System,
		Windows,
		UkRule,
		Utc,
		Fallback,
	}
}
namespace Oxide.Plugins.BelroRaGame {
	/// <summary>
	/// This interface sits in a separate namespace from the core types above.
	/// </summary>
	public interface IGamePlatform {
		string Framework {
			get;
		}
		void Log(string message);
		void Warn(string message);
		void Error(string message);
		void NextTick(System.Action action);
		void After(float seconds, System.Action action);
	}
}
