/*
 * Keeps one project's connection and display settings in a registry subkey named "Settings" plus
 * an index, using key-access helpers inherited from LWebSettings. An instance can be built from a
 * query string or argument list, a hashtable, an lweb/lwebs/file URI, an index, or an open
 * registry key. Each public constructor fills the fields and then calls findSettingsIndex, which
 * loads every Settings subkey and compares it through Equals to find the matching one. save writes
 * all fields to that subkey and allocates the lowest free index when none matches. Several
 * properties read or write the registry directly, and static helpers scan all subkeys using run
 * timestamps.
 */
namespace Evvebex.LWeb.LWeb802 {
	using Microsoft.Win32;
	
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Windows;
	using System.Text.RegularExpressions;
	using System.IO;
	using System.Globalization;

	/// <summary>
	/// Equality ignores display options: it compares only the known indices, host:port, location
	/// type and the project path or URL.
	/// </summary>
	public class LWebProjectSettings : LWebSettings, IEquatable<LWebProjectSettings> {
		/// <summary>
		/// Values of locationType; LT_FILE makes load, save, setFromHash and getSettings skip all
		/// network fields.
		/// </summary>
		private const string LT_DEVICE = "device";
		private const string LT_URL = "url";
		private const string LT_LWEB_900 = "lweb900";
		private const string LT_FILE = "file";

		/// <summary>
		/// Registry value names; RK_SETTINGS is also the subkey prefix, so index 3 is stored under
		/// the subkey Settings3.
		/// </summary>
		private const string RK_SETTINGS = "Settings";
		private const string RK_PROJECT = "project";
		private const string RK_PRJ_URL = "url";
		private const string RK_LOCATION = "location";
		private const string RK_HTTPS = "https";
		private const string RK_LOCATION_TYPE = "locationType";
		private const string RK_DEVICE_URI = "deviceURI";
		private const string RK_AUTH = "auth";
		private const string RK_TITLE = "title";
		private const string RK_AUTOSTART = "autoStart";
		private const string RK_RUN_TS = "tsRunning";
		private const string RK_WINDOW_POS = "windowPos";
		private const string RK_SCALE_FACTOR = "scaleFactor";
		private const string RK_DESIGN_VIEW = "designView";
		private const string RK_FRAME_LESS = "frameLess";
		private const string RK_KIOSK_MODE = "kioskMode";
		private const string RK_STAY_ON_TOP = "stayOnTop";
		private const string RK_FIT_SCREEN = "fitScreen";
		private const string RK_SUSPENDED = "suspended";
		private const string RK_DEF_PAGE = "defaultPage";
		private const string RK_LOCK_SETTINGS = "lockPrjSettings";
		private const string RK_PRESENCE_DURATION = "presenceDuration";
		private const string RK_DP_CONTEXT_MENU = "dpContextMenu";
		private const string RK_LOCK_POSITION = "lockPos";
		private const string RK_MUTE_SOUND = "muteSound";
		/// <summary>
		/// Stores the inverse of prjVersionCheck, so a missing value, read as 0, means version
		/// checks are on.
		/// </summary>
		private const string RK_NO_PRJ_CHECK = "noPrjAutoReload";

		internal string project;

		private string _prj_url;

		private string _address;

		/// <summary>
		/// Zero or negative means unset; the port getter then falls back to the default port for
		/// the scheme.
		/// </summary>
		private int _port;

		internal bool https;

		/// <summary>
		/// Defaults to LT_DEVICE; the locationType setter ignores null or empty values, so this
		/// default survives missing data.
		/// </summary>
		private string _locationType = LT_DEVICE;

		public string deviceURI;

		private string title;

		private bool saveAuth;

		private string authData;

		public uint baseAccessLevel;
		private string defaultPage;

		private bool lockPrjSettings;
		private int presenceDuration;

		public bool DpContextMenu;

		private bool lockPosition;

		private bool muteSound;


		private bool prjVersionCheck = true;
		/// <summary>
		/// -1 means no registry subkey is linked yet; writers that go through setSettingsInt or
		/// setSettingsString call save, which assigns one.
		/// </summary>
		private int settingsIdx = -1;
		/// <summary>
		/// Unix seconds of the last run mark seen by this instance, 0 when not marked as running.
		/// </summary>
		private long runTS;

		internal bool isMin;

		internal bool isMax;

		private bool stayOnTop;

		/// <summary>
		/// Program path used for the autostart command; setAutoStart refuses to enable autostart
		/// while this is null or empty.
		/// </summary>
		public static string cmdRunFile;

		/// <summary>
		/// locationType must be set first because it decides whether prj goes into prj_url or
		/// project; addr is split into scheme, host and port by the location setter.
		/// </summary>
		public LWebProjectSettings(string prj, string addr, string locType = LT_DEVICE) {
			locationType = locType;
			if (isLWeb900()) {
				this.prj_url = prj;
			} else {
				this.project = prj;
			}
			this.location = addr;
			settingsIdx = findSettingsIndex();
		}

		/// <summary>
		/// Used only by matchesRegGroup to build a comparison object; it does no index search, so
		/// settingsIdx stays -1.
		/// </summary>
		private LWebProjectSettings(RegistryKey gk) {
			load(gk);
		}

		public LWebProjectSettings(Hashtable data) {
			setFromHash(data);
			if (SettingsIdx < 0) {
				settingsIdx = findSettingsIndex();
			}
		}

		/// <summary>
		/// When no index is known, the index comes from the int "settings" entry or from a "pId"
		/// string, and the stored registry values are loaded first so that the hash entries then
		/// override them. Most fields change only when their entry is non-null, but project and
		/// address are assigned even when missing; locationType is also assigned, and its setter
		/// ignores null.
		/// </summary>
		internal void setFromHash(Hashtable data) {
			object val = data["settings"];
			if (SettingsIdx < 0) {
				if (val != null) {
					settingsIdx = (int) val;
				} else {
					val = data["pId"];
					if (!string.IsNullOrEmpty((string)val)) {
						// "Settings4" loses its 8-character prefix and gives 4; "Settings-1" from
						// toQueryArg gives -1, which leaves the index unset.
						settingsIdx = int.Parse(((string)val).Substring(RK_SETTINGS.Length));
					}
				}
				if (SettingsIdx >= 0) {
					this.load();
				}
			}			
			val = data[RK_LOCATION_TYPE];
			locationType = (string)val;
			project = (string) data[RK_PROJECT];
			if (locationType != LT_FILE) {
				val = data[RK_HTTPS];
				if (val != null) {
					https = (bool) val;
				}
				val = data["port"];
				if (val != null && val != (object)"") {
					port = (int)val;
				}
				address = (string) data["address"];
				// Username and password become "user:pass"; the AuthData setter marks them to be
				// saved, but savePwd then overrides saveAuth, with false when it is absent.
				val = data["username"];
				if (val != null) {
					//password may be null
					AuthData = (string)val + ':' + ((string)data["password"] ?? "");
					val = data["savePwd"];
					saveAuth = val != null ? (bool)val : false;
				}

				if (locationType == LT_LWEB_900) {
					val = data[RK_PRJ_URL];
					prj_url = (string) val;
					val = data[RK_DEVICE_URI];
					deviceURI = (string) val;
					// The literal string "undefined" is treated the same as an absent device URI.
					if (deviceURI == "undefined") {
						deviceURI = null;
					}
				} else {
					deviceURI = null;
				}
			}
			// The search runs only after host, port and project are set, because matching compares
			// those fields.
			if (SettingsIdx < 0) {
				settingsIdx = findSettingsIndex();
			}

			val = data["connection"];
			if (val != null) {
				title = (string) val;
			}

			val = data[RK_DEF_PAGE];
			if (val != null) {
				defaultPage = (string)val;
			}
			val = data[RK_LOCK_SETTINGS];
			if (val != null) {
				lockPrjSettings = (bool)val;
			}
			val = data[RK_PRESENCE_DURATION];
			if (val != null) {
				presenceDuration = (int)val;
			}

			val = data[RK_DP_CONTEXT_MENU];
			if (val != null) {
				DpContextMenu = (bool)val;
			}

			val = data[RK_LOCK_POSITION];
			if (val != null) {
				lockPosition = (bool)val;
			}
			val = data[RK_MUTE_SOUND];
			if (val != null) {
				MuteSound = (bool) val;
			}

			val = data["prjVersionCheck"];
			if (val != null) {
				PrjVersionCheck = (bool) val;
			}

			val = data[RK_AUTOSTART];
			// Assigned only when the value differs, because the setter writes to the registry and
			// may force a save.
			if (val != null && ((bool) val) != AutoStart) {
				AutoStart = (bool) val;
			}
		}

		/// <summary>
		/// A negative idx triggers a search; the registry values are loaded first, and data then
		/// overrides them.
		/// </summary>
		public LWebProjectSettings(int idx, Hashtable data = null) {
			settingsIdx = idx;
			if (SettingsIdx < 0) {
				settingsIdx = findSettingsIndex();
			}
			this.load();
			if (data != null) {
				setFromHash(data);
			}
		}

		public LWebProjectSettings(Uri lwebUrl) {
			if (lwebUrl.Scheme.Equals(LT_FILE, StringComparison.InvariantCultureIgnoreCase)) {
				locationType = LT_FILE;
			} else {
				location = lwebUrl.Host;

				if (string.Compare(lwebUrl.Scheme, "lwebs", true) == 0) {
					https = true;
				}

				if (!lwebUrl.IsDefaultPort) {
					port = lwebUrl.Port;
				}

				// user info
				if (!string.IsNullOrEmpty(lwebUrl.UserInfo)) {
					AuthData = lwebUrl.UserInfo;
				}
			}

			// project name is the path (without leading '/')
			project = lwebUrl.LocalPath.Substring(1);

			// Check if this is actually an LWeb-900 address
			Match m = Regex.Match(project, @"^(.*)/(GraphicalView(Project)?|RAWID)/\d+$");
			if (m.Success) {
				// change locationType
				locationType = LT_LWEB_900;
				// prj_url is project without the leading PRJ/MF/
				prj_url = project.StartsWith("PRJ/MF/") ? project.Substring(7) : project;
				project = null;
			}

			// The load runs after the URI values are applied, so stored values for location,
			// project and the other fields replace them; only title, and credentials with no
			// stored auth, stay as given.
			if (settingsIdx < 0) {
				settingsIdx = findSettingsIndex();
			}
			if (settingsIdx >= 0) {
				this.load();
			}
		}

		/// <summary>
		/// Two objects with different known indices are never equal; if either index is -1, the
		/// comparison uses host:port and location type, then prj_url for LWeb-900 or project
		/// otherwise. File projects both have a null location, so they compare by project alone.
		/// Strings compare case-sensitively, but the address is lowercased by the location setter.
		/// </summary>
		public bool Equals(LWebProjectSettings other)
		{
			if (other == null) {
				return false;
			}
			if (settingsIdx >= 0 && other.settingsIdx >= 0 && settingsIdx != other.settingsIdx) {
				return false;
			}
			bool isEqual = (location == other.location && locationType == other.locationType);
			if (isEqual)
			{
				if (isLWeb900())
				{
					isEqual = (prj_url == other.prj_url);
				}
				else
				{
					isEqual = (project == other.project);
				}
				
			}
			return isEqual;
		}

		/// <summary>
		/// Strips one or two optional leading slashes plus "PRJ/MF/", so "//PRJ/MF/Plant/View" is
		/// stored as "Plant/View".
		/// </summary>
		private string prj_url {
			get {
				return _prj_url;
			}
			set {
				if (!string.IsNullOrEmpty(value)) {
					value = Regex.Replace(value, @"^/?/?PRJ/MF/", "");
				}
				_prj_url = value;
			}
		}

		public string address {
			get {
				return _address;
			}
			private set { 
				_address = value;
			}
		}

		/// <summary>
		/// With _port 0 and https on, this returns PORT_HTTPS, so location always shows an explicit
		/// port.
		/// </summary>
		public int port {
			get {
				if (_port <= 0) {
					return defaultPort();
				}
				return _port;
			}
			private set { 
				_port = value;
			}
		}

		private int defaultPort() {
			return https ? LWebSettings.PORT_HTTPS : LWebSettings.PORT_HTTP;
		}

		public string location {
			get {
				return locationType == LT_FILE ? null : address + ":" + port;
			}
			private set {
				value = value.ToLowerInvariant();
				if (value.StartsWith("https://")) {
					value = value.Substring(8);
					https = true;
				} else if (value.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase)) {
					value = value.Substring(7);
					https = false;
				}
				int i = value.IndexOf(':');
				if (i > 0) {
					address = value.Substring(0, i);
					port = Convert.ToInt32(value.Substring(i + 1));
				} else {
					address = value;
					port = 0;
				}
			}
		}

		private string locationType {
			get {
				return _locationType;
			}
			set {
				if (!string.IsNullOrEmpty(value)) {
					_locationType = value;
				}
			}
		}

		private bool isLWeb900() {
			return locationType == LT_LWEB_900;
		}

		internal bool isLocalFile() {
			return locationType == LT_FILE;
		}

		/// <summary>
		/// Without an explicit title it falls back to "host:port - project", for example "plc:80 -
		/// main", and uses prj_url when project is empty.
		/// </summary>
		public string Title {
			get {
				string t = title;
				if (string.IsNullOrEmpty(t)) {
					t = location + " - " + (string.IsNullOrEmpty(project) ? prj_url : project);
				}
				return t;
			}
		}


		/// <summary>
		/// A non-empty value is marked to be saved to disk; null or empty clears the credentials
		/// and the save flag.
		/// </summary>
		public string AuthData {
			get {
				return authData;
			}
			set {
				// persist only if not null
				setAuth(value, !string.IsNullOrEmpty(value));
			}
		}

		// array of strings (user, password, save to disk)
		public string[] getAuth() {
			// Returns null for file projects or when there are no credentials. The string is split
			// at the first colon, so the password may contain colons; "alice" alone becomes
			// {"alice", "", saveAuth}.
			string[] result = null;
			if (locationType != LT_FILE) {
				string auth = AuthData;
				if (!string.IsNullOrEmpty(auth)) {
					int i = auth.IndexOf(':');
					if (i < 0) {
						// user name only
						auth += ":";
						i = auth.Length - 1;
					}
					result = new string[] {
						auth.Substring(0, i),
						auth.Substring(i+1),
						saveAuth.ToString()
					};
				}
			}

			return result;
		}

		private void setAuth(string auth, bool save = false) {
			saveAuth = save;
			authData = auth;
		}

		/// <summary>
		/// This setter and the next two write only when an index already exists, so unlike the
		/// view-mode setters they never force a save of an unsaved project.
		/// </summary>
		public bool LockPosition {
			get {
				return lockPosition;
			}
			set {
				lockPosition = value;
				if (settingsIdx >= 0) {
					setSettingsBool(RK_LOCK_POSITION, lockPosition);
				}
			}
		}

		public bool MuteSound {
			get {
				return muteSound;
			}
			set {
				muteSound = value;
				if (settingsIdx >= 0) {
					setSettingsBool(RK_MUTE_SOUND, value);
				}
			}
		}

		public bool PrjVersionCheck {
			get {
				return prjVersionCheck;
			}
			set {
				prjVersionCheck = value;
				if (settingsIdx >= 0) {
					setSettingsBool(RK_NO_PRJ_CHECK, !value);
				}
			}
		}


		public int SettingsIdx {
			get {
				return settingsIdx;
			}
		}

		// parse query string into hash
		private const long RUNNING_TIMEOUT_SECS = 10;
		/// <summary>
		/// Splits "a=1&amp;b=2" into ["a=1", "b=2"] and parses them like command-line arguments.
		/// </summary>
		public static LWebProjectSettings parse(string queryString) {
			return parse(queryString.Split('&'));
		}

		/// <summary>
		/// key=value arguments are typed by key: listed flags become true for 1, yes or true in any
		/// case, and port or presenceDuration become ints. A bare "SettingsN" loads stored index N,
		/// and the collected hash is then ignored. An existing file path selects the file type with
		/// its full path. The result is null when there is neither a stored index nor a project.
		/// </summary>
		public static LWebProjectSettings parse(string[] args) {
			Hashtable h = new Hashtable();
			LWebProjectSettings stored = null;
			for (int i = 0; i < args.Length; i++) {
				string arg = args[i];
				int j = arg.IndexOf('=');
				if (j > 0) {
					// Hash key value pair
					String key = arg.Substring(0, j);
					String val = arg.Substring(j + 1);
					switch (key) {
						case RK_HTTPS:
						case RK_MUTE_SOUND:
						case RK_AUTOSTART:
						case RK_LOCK_SETTINGS:
						case RK_DP_CONTEXT_MENU:
						case RK_LOCK_POSITION:
						case "prjVersionCheck":
						case "savePwd":
							h[key] = Regex.IsMatch(val, "^(1|yes|true)$", RegexOptions.IgnoreCase);
							break;
						case "port":
						case RK_PRESENCE_DURATION:
							// Convert.ToInt32 throws on a non-numeric value, which aborts the
							// whole parse.
							h[key] = Convert.ToInt32(val);
							break;
						default:
							h[key] = val;
							break;
					}
				} else if (arg.StartsWith(RK_SETTINGS, StringComparison.OrdinalIgnoreCase)) {
					j = int.Parse(arg.Substring(RK_SETTINGS.Length));
					stored = new LWebProjectSettings(j, null);
				} else if (File.Exists(arg)) {
					// Local file
					h[RK_LOCATION_TYPE] = LT_FILE;
					h[RK_PROJECT] = Path.GetFullPath(arg);
				}
			}

			if (stored == null && h[RK_PROJECT] != null) {
				stored = new LWebProjectSettings(h);
			}

			return stored;
		}

		/// <summary>
		/// Returns false when there is no index or when the subkey can't be opened.
		/// </summary>
		private bool load()
		{
			bool loaded = false;
			if (settingsIdx >= 0)
			{
				RegistryKey gk = getGroupKey(settingsIdx);
				if (gk != null)
				{
					load(gk);
					loaded = true;
				}
			}

			return loaded;
		}

		/// <summary>
		/// locationType is read first because it decides whether https and location are read; https
		/// comes before location because the location setter may override it from a scheme prefix.
		/// title is kept when already set, and stored credentials replace the existing ones only
		/// when present.
		/// </summary>
		private void load(RegistryKey gk) {
			locationType = getSettingsString(gk, RK_LOCATION_TYPE);

			if (locationType != LT_FILE) {
				https = getSettingsBool(gk, RK_HTTPS);
				location = getSettingsString(gk, RK_LOCATION);
			}

			project = getSettingsString(gk, RK_PROJECT);
			prj_url = getSettingsString(gk, RK_PRJ_URL);
			deviceURI = getSettingsString(gk, RK_DEVICE_URI);

			if (string.IsNullOrEmpty(title)) {
				title = getSettingsString(gk, RK_TITLE);
			}

			string b64 = getSettingsString(gk, RK_AUTH);
			if (!string.IsNullOrEmpty(b64)) {
				authData = decrypt64(b64);
				saveAuth = true;
			}

			defaultPage = getSettingsString(gk, RK_DEF_PAGE);

			lockPrjSettings = getSettingsBool(gk, RK_LOCK_SETTINGS);
			presenceDuration = getSettingsInt(gk, RK_PRESENCE_DURATION);

			DpContextMenu = getSettingsBool(gk, RK_DP_CONTEXT_MENU);

			lockPosition = getSettingsBool(gk, RK_LOCK_POSITION);
			muteSound = getSettingsBool(gk, RK_MUTE_SOUND);

			prjVersionCheck = !getSettingsBool(gk, RK_NO_PRJ_CHECK);
			stayOnTop = getSettingsBool(gk, RK_STAY_ON_TOP);
		}

		/// <summary>
		/// The index comes from a matching subkey or else the lowest free slot; the key is opened
		/// writable and every persisted field is written. prj_url is written only for LWeb-900, and
		/// credentials are written through encrypt64 only when saveAuth is set and they are
		/// non-empty, otherwise null is written.
		/// </summary>
		public void save() {
			if (settingsIdx < 0) {
				settingsIdx = findSettingsIndex();
				if (settingsIdx < 0) {
					settingsIdx = findNewSettingsIndex();
				}
			}
			RegistryKey gk = getGroupKey(settingsIdx, true);
			setSettingsString(gk, RK_LOCATION_TYPE, locationType);
			if (locationType != LT_FILE) {
				setSettingsBool(gk, RK_HTTPS, https);
				setSettingsString(gk, RK_LOCATION, location);
			}

			setSettingsString(gk, RK_PROJECT, project);
			setSettingsString(gk, RK_PRJ_URL, isLWeb900() ? prj_url : null);
			setSettingsString(gk, RK_DEVICE_URI, deviceURI);

			setSettingsString(gk, RK_TITLE, title);

			string b64 = null;
			if (saveAuth && !string.IsNullOrEmpty(authData)) {
				b64 = encrypt64(authData);
			}
			setSettingsString(gk, RK_AUTH, b64);

			setSettingsString(gk, RK_DEF_PAGE, defaultPage);

			setSettingsBool(gk, RK_LOCK_SETTINGS, lockPrjSettings);
			setSettingsInt(gk, RK_PRESENCE_DURATION, presenceDuration);
			setSettingsBool(gk, RK_DP_CONTEXT_MENU, DpContextMenu);
			setSettingsBool(gk, RK_LOCK_POSITION, LockPosition);
			setSettingsBool(gk, RK_MUTE_SOUND, MuteSound);
			// always remember last opened
			setSettingsString(gk, RK_TIMESTAMP, unixTS().ToString());
			setSettingsBool(gk, RK_NO_PRJ_CHECK, !prjVersionCheck);
		}

		/// <summary>
		/// Goes through setSettingsBool, so an unsaved project is saved first to get a subkey.
		/// </summary>
		public void markSuspended() {
			setSettingsBool(RK_SUSPENDED, true);
		}

		public void clearSuspended() {
			setSettingsBool(RK_SUSPENDED, false);
		}

		/// <summary>
		/// Returns subkey names such as "Settings2" that have the autostart flag set and no run
		/// mark within the last RUNNING_TIMEOUT_SECS seconds.
		/// </summary>
		public static string[] getAutostartProjects() {
			return getSettingsList(rk => getSettingsBool(rk, RK_AUTOSTART) && !checkRunning(rk)).ToArray();
		}

		public static string[] getSuspendedProjects() {
			return getSettingsList(rk => checkSuspended(rk)).ToArray();
		}

		/// <summary>
		/// True when marked suspended and not currently running, or when not marked but the run
		/// mark is more than 10 and less than 180 seconds old. Example: now 1000 and mark 900 give
		/// a distance of 100, which is inside that window, so true.
		/// </summary>
		private static bool checkSuspended(RegistryKey gk) {
			bool susp = getSettingsBool(gk, RK_SUSPENDED);
			return (susp && !checkRunning(gk)) || (!susp && checkLastRunTS(gk, 180, true));
		}

		private static bool checkRunning(RegistryKey gk) {
			return checkLastRunTS(gk, RUNNING_TIMEOUT_SECS, false);
		}

		/// <summary>
		/// Example: now 1005 and mark 1000 give a distance of 5, which is below 10, so running.
		/// With notRunning, the distance must also exceed RUNNING_TIMEOUT_SECS, so the result is
		/// true only between that timeout and maxTime. A missing value counts as 0 and gives false.
		/// </summary>
		private static bool checkLastRunTS(RegistryKey gk, long maxTime, bool notRunning = false) {
			bool isRunning = false;
			string tsValue = getSettingsString(gk, RK_RUN_TS);
			long tsOldRun = string.IsNullOrEmpty(tsValue) ? 0 : long.Parse(tsValue);
			if (tsOldRun != 0) {
				long now = unixTS();
				long distance = now - tsOldRun;
				isRunning = distance < maxTime;
				if (notRunning) {
					isRunning = isRunning && distance > RUNNING_TIMEOUT_SECS;
				}
			}

			return isRunning;
		}

		/// <summary>
		/// Each Settings subkey is opened read-only and passed to the filter; the returned names
		/// keep their prefix.
		/// </summary>
		private static List<string> getSettingsList(Func<RegistryKey, bool> filterEntry) {
			List<string> list = new List<string>();
			RegistryKey rootKey = LWebSettings.getRootKey(false);
			foreach (string rkName in rootKey.GetSubKeyNames()) {
				if (rkName.StartsWith(RK_SETTINGS, StringComparison.OrdinalIgnoreCase)) {
					RegistryKey gk = rootKey.OpenSubKey(rkName);
					if (filterEntry(gk)) {
						list.Add(rkName);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Autostart is cleared before the subkey is deleted, because the setter writes through the
		/// same key.
		/// </summary>
		internal void del() {
			if (settingsIdx >= 0) {
				if (AutoStart) {
					AutoStart = false;
				}
				delGroupKey(settingsIdx);
			}
		}

		/// <summary>
		/// Gives the form "Settings5", which setFromHash accepts as pId and parse accepts as a bare
		/// argument.
		/// </summary>
		public string ProjectID {
			get {
				if (SettingsIdx < 0) {
					return null;
				}
				return RK_SETTINGS + SettingsIdx;
			}
		}

		/// <summary>
		/// Saves an unsaved project first, so the returned id names an existing subkey.
		/// </summary>
		public string toLoadArgs() {
			if (settingsIdx < 0) {
				save();
			}
			return ProjectID;
		}

		/// <summary>
		/// An unsaved project gives "pId=Settings-1", which setFromHash parses back to -1.
		/// </summary>
		internal string toQueryArg() {
			string q;
			if (settingsIdx >= 0) {
				q = "pId=" + ProjectID;
			} else {
				q = "pId=" + RK_SETTINGS + "-1";
			}

			return q;
		}

		internal string getSettings(bool incExtendedData = false) {
			string query = "project=" + project;
			query += "\n" + "locationType=" + locationType;
			if (locationType == LT_FILE) {
				// local file
				Match m = Regex.Match(project, @"((_\d{1,3}){4})(_\d{2,5})?");
				if (m.Success) {
					// LWeb-900 run-time file IP:port
					query += "\n" + "address=" + m.Groups[1].Value.Substring(1).Replace('_', '.');
					if (m.Groups[3].Success) {
						query += "\n" + "port=" + m.Groups[3].Value.Substring(1);
					}
				}
				FileInfo fi = new FileInfo(project);
				if (fi.Exists) {
					query += "\n" + "contentLength=" + fi.Length;
				}
			} else {
				query += "\n" + "address=" + address;
				query += "\n" + "port=" + port;
				if (https) {
					query += "\n" + "https=1";
				}
				if (locationType == LT_LWEB_900) {
					// LWeb-900family version
					if (!string.IsNullOrEmpty(prj_url)) {
						query += "\n" + "url=" + prj_url;
						int slash = prj_url.IndexOf('/');
						query += "\n" + "lweb900prj=" + (slash < 0 ? prj_url : prj_url.Substring(0, slash));
					}
					if (!string.IsNullOrEmpty(deviceURI)) {
						query += "\n" + "deviceURI=" + deviceURI;
					}
				}

				// getAuth can't return null here, because AuthData is non-empty and the project is
				// not a file.
				if (incExtendedData && !string.IsNullOrEmpty(AuthData)) {
					string[] auth = getAuth();
					query += "\n" + "username=" + auth[0];
					query += "\n" + "password=" + auth[1];
					if (saveAuth)
						query += "\n" + "savePwd=true";
				}
			}

			if (!string.IsNullOrEmpty(title)) {
				query += "\n" + "connection=" + Title;
			}
			// Kiosk takes precedence over design, which takes precedence over frameless, the same
			// order as getViewMode.
			if (KioskMode) {
				query += "\n" + "view=kioskMode";
			} else if (DesignView) {
				query += "\n" + "view=designView";
			} else if (FrameLess) {
				query += "\n" + "view=frameLess";
			}

			if (!string.IsNullOrEmpty(defaultPage)) {
				query += "\n" + "defaultPage=" + defaultPage;
			}
			query += "\n" + "lockPrjSettings=" + lockPrjSettings;
			query += "\n" + "presenceDuration=" + presenceDuration;
			query += "\n" + "dpContextMenu=" + DpContextMenu;

			query += "\n" + "lockPos=" + LockPosition;
			query += "\n" + "muteSound=" + MuteSound;
			query += "\n" + "prjVersionCheck=" + PrjVersionCheck;
			query += "\n" + "autoStart=" + AutoStart;

			if (baseAccessLevel > 0) {
				query += "\n" + "accessLevel=" + baseAccessLevel;
			}

			if (LWebView.LWeb900Client) {
				query += "\n" + "dist=lweb900";
			}

			return query;
		}

		public bool AutoStart {
			get {
				return getAutoStart();
			}
			set {
				setAutoStart(value);
			}
		}

		/// <summary>
		/// Returns false without an index, so reading never creates a subkey.
		/// </summary>
		private bool getAutoStart() {
			if (SettingsIdx < 0) {
				return false;
			}
			return getSettingsBool(RK_AUTOSTART);
		}

		/// <summary>
		/// Enabling is silently ignored while cmdRunFile is empty; disabling is always written and
		/// may force a save.
		/// </summary>
		private void setAutoStart(bool aStart = false) {
			if (aStart && string.IsNullOrEmpty(cmdRunFile)) {
				return;
			}
			setSettingsBool(RK_AUTOSTART, aStart);
		}

		/// <summary>
		/// Acts only while the global autostart value is absent under the REGISTRY_AUTORUN key. It
		/// deletes the per-project Run values of autostart projects that are not running, then
		/// writes one command "\"cmdRunFile\" -a". Once that value exists, later calls change
		/// nothing.
		/// </summary>
		public static void upgradeAutoStart() {
			RegistryKey rk = Registry.CurrentUser.OpenSubKey(REGISTRY_AUTORUN, true);
			const string AS_KEYNAME = "EVVEBEX LWEB-803 autoStart";
			string autoStartCmd = getSettingsString(rk, AS_KEYNAME);
			if (string.IsNullOrEmpty(autoStartCmd)) {
                // set new global command
                var projects = getAutostartProjects();
                for (int i = 0; i < projects.Length; i++) {
					rk.DeleteValue(RK_AUTO_PREFIX + projects[i], false);
				}
				autoStartCmd = string.Format("\"{0}\" {1}", cmdRunFile, "-a");
				setSettingsString(rk, AS_KEYNAME, autoStartCmd);
			}
		}

		/// <summary>
		/// The getter adopts a newer timestamp written by another process, and it reads false
		/// RUNNING_TIMEOUT_SECS seconds after the last set to true. The setter stores the current
		/// time or clears it, and it writes only when an index exists.
		/// </summary>
		public bool Running {
			get {
				string rs = getSettingsString(RK_RUN_TS);
				long prev = string.IsNullOrEmpty(rs) ? 0 : long.Parse(rs);
				if (prev > runTS) {
					// started in another process
					runTS = prev;
				}
				return runTS > 0 && (unixTS() - runTS) < RUNNING_TIMEOUT_SECS;
			}
			set {
				runTS = value ? unixTS() : 0;
				string vs = value ? runTS.ToString() : null;
				if (SettingsIdx >= 0) {
					setSettingsString(RK_RUN_TS, vs);
				}
			}
		}

		/// <summary>
		/// The view-mode properties read the registry on every access and return false without an
		/// index; their setters go through setSettingsBool, which saves an unsaved project first.
		/// </summary>
		public bool DesignView {
			get {
				if (SettingsIdx < 0) {
					return false;
				}
				return getDesignView();
			}
			set {
				setDesignView(value);
			}
		}

		private bool getDesignView() {
			if (SettingsIdx < 0) {
				return false;
			}
			return getSettingsBool(RK_DESIGN_VIEW);
		}

		private void setDesignView(bool dView) {
			setSettingsBool(RK_DESIGN_VIEW, dView);
		}

		public bool FrameLess {
			get {
				if (SettingsIdx >= 0) {
					return getSettingsBool(RK_FRAME_LESS);
				}
				return false;
			}
			set {
				setSettingsBool(RK_FRAME_LESS, value);
			}
		}

		public bool KioskMode {
			get {
				return getKioskMode();
			}
			set {
				setKioskMode(value);
			}
		}

		// check or set KioskMode registry setting
		private bool getKioskMode() {
			if (SettingsIdx < 0) {
				return false;
			}

			return getSettingsBool(RK_KIOSK_MODE);
		}

		private void setKioskMode(bool kMode) {
			setSettingsBool(RK_KIOSK_MODE, kMode);
		}

		public bool FitScreen {
			get {
				if (SettingsIdx < 0) {
					return false;
				}
				return getSettingsBool(RK_FIT_SCREEN);
			}
			set {
				setSettingsBool(RK_FIT_SCREEN, value);
			}
		}

		/// <summary>
		/// Returns the registry value name of the active mode, or "std" when none is set.
		/// </summary>
		internal string getViewMode() {
			string vMode = "std";
			if (KioskMode) {
				vMode = RK_KIOSK_MODE;
			} else if (DesignView) {
				vMode = RK_DESIGN_VIEW;
			} else if (FrameLess) {
				vMode = RK_FRAME_LESS;
			}

			return vMode;
		}

		/// <summary>
		/// Any state other than Normal or Maximized is treated as minimized.
		/// </summary>
		public void setWindowState(WindowState s) {
			if (s == WindowState.Normal) {
				isMin = false;
				isMax = false;
			} else if (s == WindowState.Maximized) {
				isMin = false;
				isMax = true;
			} else {
				isMin = true;
				isMax = false;
			}
		}

		/// <summary>
		/// Unlike LockPosition, this setter persists at once and saves an unsaved project first;
		/// load restores it.
		/// </summary>
		public bool StayOnTop {
			get {
				return stayOnTop;
			}
			set {
				stayOnTop = value;
				setSettingsBool(RK_STAY_ON_TOP, stayOnTop);
			}
		}


		/// <summary>
		/// Accepts numbers in the configured UI culture as well as invariant ones. For a culture
		/// with "," as the decimal and "." as the group separator, "1.234,5" becomes "1234,5", then
		/// "1234.5", which parses to 1234.5. Conversion happens only when the decimal separator is
		/// not "." and appears after the first character. Empty or "inherit" uses the current
		/// culture.
		/// </summary>
		private static double parseDouble(string str) {
			string lang = getLang();
			CultureInfo ci = string.IsNullOrEmpty(lang) || lang == "inherit" ? CultureInfo.CurrentCulture : new CultureInfo(lang);

			NumberFormatInfo nfi = ci.NumberFormat;
			string ds = nfi.NumberDecimalSeparator;
			if (ds != "." && str.IndexOf(ds) > 0) {
				string gs = nfi.NumberGroupSeparator;
				if (str.IndexOf(gs) > 0) {
					str = str.Replace(gs, "");
				}
				str = str.Replace(ds, ".");
			}

			return double.Parse(str, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The invariant culture always writes "." as the decimal separator, which parseDouble
		/// reads back in any culture.
		/// </summary>
		private static string fmtDouble(double n, string fmt = "G") {
			return n.ToString(fmt, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns 1.0 when there is no index or no stored value.
		/// </summary>
		public double getScaleFactor() {

			double factor = 1.0;
			if (settingsIdx >= 0) {
				RegistryKey gk = getGroupKey(settingsIdx);
				string str = getSettingsString(gk, RK_SCALE_FACTOR);
				if (!string.IsNullOrEmpty(str)) {
					factor = parseDouble(str);
				}
			}

			return factor;
		}

		/// <summary>
		/// Saves first so that a subkey exists to hold the value.
		/// </summary>
		public void setScaleFactor(double sf) {
			if (settingsIdx < 0) {
				save();
			}
			RegistryKey gk = getGroupKey(settingsIdx, true);
			setSettingsString(gk, RK_SCALE_FACTOR, fmtDouble(sf));
		}

		public void setWindowPos(double x, double y) {
			setDoublePair(RK_WINDOW_POS, x, y);
		}

		public double[] getWindowPos() {
			return getDoublePair(RK_WINDOW_POS);
		}

		/// <summary>
		/// Stored as "x;y" in invariant format, for example "120.5;300", only when an index exists;
		/// it never forces a save.
		/// </summary>
		private void setDoublePair(string key, double d0, double d1) {
			if (settingsIdx >= 0) {
				RegistryKey gk = getGroupKey(settingsIdx, true);
				setSettingsString(gk, key, string.Format("{0};{1}", fmtDouble(d0), fmtDouble(d1)));
			}
		}

		/// <summary>
		/// Returns null when the value is absent or has no ';' after its first character; only the
		/// first two fields are parsed.
		/// </summary>
		private double[] getDoublePair(string key) {
			double[] d = null;
			if (settingsIdx >= 0) {
				RegistryKey gk = getGroupKey(settingsIdx, true);
				string s = getSettingsString(gk, key);
				if (!string.IsNullOrEmpty(s) && s.IndexOf(';') > 0) {
					string[] sa =  s.Split(new char[]{';'});
					d = new double[] {parseDouble(sa[0]), parseDouble(sa[1])};
				}
			}

			return d;
		}

		/// <summary>
		/// Returns the first subkey, in GetSubKeyNames order, whose loaded contents Equals this
		/// object; "Settings7" gives 7, and -1 means no match.
		/// </summary>
		private int findSettingsIndex() {
			int i = -1;
			RegistryKey rootKey = getRootKey(false);
			foreach (string rkName in rootKey.GetSubKeyNames()) {
				if (rkName.StartsWith(RK_SETTINGS, StringComparison.OrdinalIgnoreCase)) {
					RegistryKey gk = rootKey.OpenSubKey(rkName);
					if (matchesRegGroup(gk)) {
						i = int.Parse(rkName.Substring(RK_SETTINGS.Length));
						break;
					}
				}
			}
			return i;
		}

		/// <summary>
		/// Any exception while loading a subkey counts as no match, so one bad entry doesn't stop
		/// the search.
		/// </summary>
		private bool matchesRegGroup(RegistryKey groupKey)
		{
			bool matches = false;
			try {
				LWebProjectSettings cmp = new LWebProjectSettings(groupKey);
				matches = cmp.Equals(this);
			} catch (Exception) {
			}

			return matches;
		}

		/// <summary>
		/// Returns the indices as "0,2,5", or null when there are no Settings subkeys.
		/// </summary>
		internal static string getSettingsIdxList() {
			string list = "";
			RegistryKey rootKey = getRootKey(false);
			foreach (string rkName in rootKey.GetSubKeyNames()) {
				if (rkName.StartsWith(RK_SETTINGS, StringComparison.OrdinalIgnoreCase)) {
					list += "," + rkName.Substring(RK_SETTINGS.Length);
				}
			}

			if (!string.IsNullOrEmpty(list)) {
				return list.Substring(1);
			}
			return null;
		}

		/// <summary>
		/// Picks the lowest unused index: if Settings0 and Settings1 exist but Settings2 doesn't,
		/// it returns 2 even when Settings3 exists.
		/// </summary>
		private static int findNewSettingsIndex() {
			int idx = 0;
			RegistryKey rootKey = getRootKey(false);
			while (rootKey.OpenSubKey(RK_SETTINGS + idx) != null) {
				idx++;
			}
			
			return idx;
		}

		/// <summary>
		/// Bools are stored as 1 or 0; any non-zero value reads as true.
		/// </summary>
		private void setSettingsBool(string key, bool value) {
			setSettingsInt(key, value ? 1 : 0);
		}

		private bool getSettingsBool(string key) {
			return getSettingsInt(key) != 0;
		}

		/// <summary>
		/// When the subkey can't be opened, the value reads as 0.
		/// </summary>
		private int getSettingsInt(string key) {
			int result = 0;
			RegistryKey gk = getGroupKey(settingsIdx);
			if (gk != null) {
				result = getSettingsInt(gk, key);
			}

			return result;
		}

		/// <summary>
		/// The write helpers save an unsaved project first, so the full record and an index exist
		/// before the single value is written.
		/// </summary>
		private void setSettingsInt(string key, int value) {
			if (settingsIdx < 0) {
				save();
			}
			RegistryKey gk = getGroupKey(settingsIdx, true);
			setSettingsInt(gk, key, value);
		}

		private string getSettingsString(string key) {
			string result = null;
			RegistryKey gk = getGroupKey(settingsIdx);
			if (gk != null) {
				result = getSettingsString(gk, key);
			}

			return result;
		}

		private void setSettingsString(string key, string value) {
			if (settingsIdx < 0) {
				save();
			}
			RegistryKey gk = getGroupKey(settingsIdx, true);
			setSettingsString(gk, key, value);
		}

		private static void delGroupKey(int idx) {
			delGroupKey(RK_SETTINGS + idx);
		}

		private static RegistryKey getGroupKey(int idx, bool writeable = false)
		{
			return getGroupKey(RK_SETTINGS + idx, writeable);
		}
	}
}
