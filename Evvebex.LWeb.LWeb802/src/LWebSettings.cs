/*
 * Keeps per-user LWeb settings under HKEY_CURRENT_USER: device credentials keyed by normalized
 * URL, and global options for update mode, error tooltips and language. Init must run first,
 * because it sets the registry root and the savePerm flag that every later registry access depends
 * on. Device credentials are cached in a static Hashtable and copied to the registry only when
 * savePerm is true; reads check the cache before the registry. Registry access goes through
 * getGroupKey and getOrCreateKey, which create missing keys as volatile when savePerm is false.
 * setLocale applies the chosen language to the .NET thread cultures and to the Win32 thread
 * locale.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Windows;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;

namespace Evvebex.LWeb.LWeb802
{
	/// <summary>
	/// All members are static, so the settings below are process-wide shared state.
	/// </summary>
	public class LWebSettings
	{
		/// <summary>
		/// Only "manual" makes ManualValueUpdates true; loadGlobalSettings resets this to "project"
		/// when the registry holds no value.
		/// </summary>
		static string update_mode = "project";
		/// <summary>
		/// Overwritten by loadGlobalSettings, which yields false when the registry value is missing
		/// because getSettingsInt defaults to 0.
		/// </summary>
		static bool error_tooltips = true;
		/// <summary>
		/// Null or empty means getLang falls back to the current UI culture.
		/// </summary>
		static string lang = null;
		/// <summary>
		/// Relative to HKEY_CURRENT_USER; empty until Init builds it from the application name.
		/// </summary>
		static string REGISTRY_ROOT = "";
		/// <summary>
		/// Flag values for SetThreadPreferredUILanguages; setLocale combines the language-name and
		/// complex-script flags.
		/// </summary>
		private const uint MUI_LANGUAGE_ID = 0x4;

		private const uint MUI_LANGUAGE_NAME = 0x8;

		private const uint MUI_MERGE_SYSTEM_FALLBACK = 0x10;

		private const uint MUI_MERGE_USER_FALLBACK = 0x20;

		private const uint MUI_THREAD_LANGUAGES = 0x40;

		private const uint MUI_CONSOLE_FILTER = 0x100;

		private const uint MUI_COMPLEX_SCRIPT_FILTER = 0x200;

		private const uint MUI_RESET_FILTERS = 0x1;
		/// <summary>
		/// Default ports that normalizeDevUrl strips, so "dev:80" and "dev" share one cache and
		/// registry entry.
		/// </summary>
		protected const int PORT_HTTP = 80;
		protected const int PORT_HTTPS = 443;

		private const string RK_DEVICES = "devices";
		private const string RK_GLOB_SETTINGS = "shared";
		private const string RK_UPDATE_MODE = "update_mode";
		private const string RK_ERROR_TOOLTIPS = "error_tooltips";
		private const string RK_LANG = "lang";
		protected const string RK_TIMESTAMP = "timeStamp";
		protected const string RK_AUTO_PREFIX = "EVVEBEX LWEB-803 ";
		protected const string REGISTRY_AUTORUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

		/// <summary>
		/// In-memory credential cache, created on first write, mapping a normalized URL to a
		/// three-element array of timestamp, user and password.
		/// </summary>
		static private System.Collections.Hashtable devices = null;
		/// <summary>
		/// When false, credentials stay in memory only, and any key that getOrCreateKey creates is
		/// volatile.
		/// </summary>
		public static bool savePerm = false;

		/// <summary>
		/// Target version for checkRegistryVersion; raising it needs a matching case in
		/// registryUpgradeStep.
		/// </summary>
		private const int   registryVersion = 1;
		private const string RK_REG_VERSION = "regversion";
		/// <summary>
		/// Name of a system-wide mutex, so only one process runs the upgrade at a time.
		/// </summary>
		private const string REG_UPGRADE_MUTEX = "lweb803registryUpgrade";

		[DllImport("Kernel32.dll", SetLastError = false)]
		static extern int SetThreadLocale(int lcid);
		[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
		static extern bool SetThreadPreferredUILanguages(uint dwFlags, string pwszLanguagesBuffer, ref int pulNumLanguages);
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = false)]
		static extern UInt16 SetThreadUILanguage(UInt16 LangId);

		/// <summary>
		/// REGISTRY_ROOT and savePerm must be set before any registry call, because getRootKey
		/// reads the root and getOrCreateKey reads savePerm to choose volatile keys. Global
		/// settings are loaded even when savePerm is false, in that case from a key that may have
		/// just been created as volatile.
		/// </summary>
		public static void Init()
		{
			REGISTRY_ROOT = "Software\\EVVEBEX\\" + LWebView.AppName;
			savePerm = LWebView.SaveToRegistry;

			if (savePerm) checkRegistryVersion ();
			loadGlobalSettings ();
		}
			
		protected static long unixTS()
		{
			// Whole seconds since the Unix epoch; the cast truncates, so 1.9 seconds becomes 1.
			return (long)( DateTime.UtcNow - new DateTime(1970,1,1, 0,0,0, DateTimeKind.Utc) ).TotalSeconds;
		}

		protected static string encode64 (string plainText) 
		{
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes (plainText);
			return System.Convert.ToBase64String (plainTextBytes);
		}

		protected static string decode64( string encodedData)
		{
			var plainTextBytes = Convert.FromBase64String (encodedData);
			return System.Text.Encoding.UTF8.GetString (plainTextBytes);
		}

		// credentials: encrypted for the current user (DPAPI), then base64-encoded
		protected static string encrypt64 (string plainText)
		{
			var data = ProtectedData.Protect (Encoding.UTF8.GetBytes (plainText), null, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String (data);
		}

		/// <summary>
		/// Valid base64 that fails DPAPI unprotection is read as plain UTF-8. Invalid base64 throws
		/// FormatException inside the try, and the catch does not handle it.
		/// </summary>
		protected static string decrypt64 (string encodedData)
		{
			try {
				var data = ProtectedData.Unprotect (Convert.FromBase64String (encodedData), null, DataProtectionScope.CurrentUser);
				return Encoding.UTF8.GetString (data);
			} catch (CryptographicException) {
				// stored before encryption: base64 only
				return decode64 (encodedData);
			}
		}
			
		/// <summary>
		/// Replaces any entry for the normalized URL. A null pass only removes the in-memory entry
		/// and, when savePerm is set, deletes the registry value. The stored timestamp is the time
		/// of this call.
		/// </summary>
		public static void setDeviceSettings (string urlStr, string user=null, string pass=null) 
		{
			string authData = null;

			if (devices == null)
				devices = new Hashtable ();
			urlStr = normalizeDevUrl (urlStr);
			if (devices.ContainsKey (urlStr))
				devices.Remove (urlStr);

			if (pass != null) {
				// The fields are joined with tabs for the registry, so a tab inside the user or
				// password would split into extra fields when read back.
				var s = new string[]{  unixTS().ToString(), user, pass};
				devices.Add (urlStr, s);
				// save auth data string for registry:
				authData = String.Join ("\t", s);
			}
			if (savePerm)
				setDeviceSettingsReg (urlStr, authData);
		}

		/// <summary>
		/// Returns null when no credentials exist; otherwise three lines "timeStamp=…",
		/// "username=…" and "password=…", with the array supplied as the Format arguments.
		/// </summary>
		internal static string getDeviceSettings(string urlStr) 
		{
			string info = null;
			string[] s = null;
			urlStr = normalizeDevUrl (urlStr);
			if (devices != null && devices.ContainsKey (urlStr))
				s = (string[])devices [urlStr];
			// The registry result is not put into the cache, so every cache miss reads the
			// registry again.
			if (s == null && savePerm)
				s = getDeviceSettingsReg (urlStr);
			if (s != null)	// timeStamp, username, password
				info = string.Format ("timeStamp={0}\nusername={1}\npassword={2}", s);
			return info;
		}
			
		private static string normalizeDevUrl(string urlStr) 
		{
			bool isHttps = false;

			if (urlStr.StartsWith ("https://", StringComparison.InvariantCultureIgnoreCase)) 
			{
				isHttps = true;
			} else if (urlStr.StartsWith ("http://", StringComparison.InvariantCultureIgnoreCase)) 
			{
				urlStr = urlStr.Substring (7);
			}
			if (Regex.IsMatch (urlStr, @":\d+$")) 
			{
				int colon = urlStr.LastIndexOf (':');
				int p = Convert.ToInt32 (urlStr.Substring (colon + 1));
				if (p == (isHttps ? PORT_HTTPS : PORT_HTTP))
					urlStr = urlStr.Substring (0, colon);
			}
			return urlStr;
		}

		//
		// Authentication Registry API:
		//

		// Get a registry key for storing authentication-data of devices
		// Each device has a registry value where the base64-encoded URL is the name,
		// and the value holds the encrypted timestamp/username/password entries.
		//
		static RegistryKey getDevicesRK (bool writeable = false)
		{
			return getGroupKey (RK_DEVICES, writeable);
		}

		private static void setDeviceSettingsReg (string devUrl, string authData=null) 
		{
			// one entry per device:
			var url_b64 = encode64 (devUrl);
			RegistryKey key = getDevicesRK (true);

			if (authData != null) {
				// add new authentication data for this key
				var data_b64 = encrypt64 (authData);
				setSettingsString (key, url_b64, data_b64);
			} else {
				// passing a null username and password will cause
				// the credenials for this device to be deleted
				key.DeleteValue (url_b64, false);
			}
		}

		/// <summary>
		/// Returns null when no value is stored; otherwise the decrypted text split on tabs into
		/// timestamp, user and password.
		/// </summary>
		private static string[] getDeviceSettingsReg (string devUrl) 
		{
			var url_b64 = encode64 (devUrl);
			RegistryKey key = getDevicesRK ();
			string auth = getSettingsString (key, url_b64);
			if (!String.IsNullOrEmpty (auth))
				auth = decrypt64 (auth);
			if (auth == null)
				return null;
			return auth.Split ('\t');	// 3 items: timestamp, user, password
		}

		//
		// Global settings Registry API
		//

		// should project updates be stored in memory only, or explicitly written? 
		static public bool ManualValueUpdates
		{
			get { return update_mode == "manual"; }
		}

		/// <summary>
		/// Only keys that are present with non-null values are applied, and each one updates both
		/// the static field and the registry. The RK_ERROR_TOOLTIPS entry must hold a boxed bool
		/// and the others strings, or the casts throw InvalidCastException. The timestamp is
		/// written on every call, even when nothing else changed.
		/// </summary>
		internal static void setGlobalSettings (Hashtable gs)
		{
			RegistryKey key = getGlobalSettingsRK (true);
			var v = gs [RK_UPDATE_MODE];

			if (v != null) {
				update_mode = (string)v;
				LWebSettings.setSettingsString (key, RK_UPDATE_MODE, update_mode);
			}
			v = gs [RK_ERROR_TOOLTIPS];
			if (v != null) {
				error_tooltips = (bool)v;
				LWebSettings.setSettingsBool (key, RK_ERROR_TOOLTIPS, error_tooltips);
			}
			v = gs [RK_LANG];
			if (v != null) {
				lang = (string)v;
				// An empty lang deletes the registry value, so after the next load getLang falls
				// back to the UI culture again.
				LWebSettings.setSettingsString (key, RK_LANG, lang);
			}
			LWebSettings.setSettingsString (key, RK_TIMESTAMP, unixTS().ToString());
		}

		/// <summary>
		/// Builds newline-separated key=value pairs, e.g.
		/// "update_mode=project\nerror_tooltips=True\nlang=" when lang is null; the bool prints as
		/// True or False.
		/// </summary>
		internal static string getGlobalSettings() 
		{
			string ret = "update_mode="+update_mode;
			ret += "\nerror_tooltips=" + error_tooltips;
			ret += "\nlang=" + lang;

			return ret;
		}

		private static RegistryKey getGlobalSettingsRK (bool writeable = false)
		{
			return LWebSettings.getGroupKey(RK_GLOB_SETTINGS, writeable);
		}

		static void loadGlobalSettings ()
		{
			var key = LWebSettings.getGlobalSettingsRK ();
			update_mode = LWebSettings.getSettingsString (key, RK_UPDATE_MODE);
			if (update_mode == null)
				update_mode = "project";
			error_tooltips = LWebSettings.getSettingsBool (key, RK_ERROR_TOOLTIPS);
			lang = LWebSettings.getSettingsString (key, RK_LANG);
		}

		internal static string getLang()
		{
			if (String.IsNullOrEmpty (lang))
				return System.Globalization.CultureInfo.CurrentUICulture.Name;
			return lang;
		}

		/// <summary>
		/// The parameter hides the static lang field, so setLocale never changes the stored
		/// setting. The short codes "zh" and "zh.tra" map to zh-CN and zh-TW, and "inherit" keeps
		/// the current culture. A neutral name such as "de" becomes a specific culture such as
		/// "de-DE"; an unknown name makes CreateSpecificCulture throw CultureNotFoundException. The
		/// culture is set on this thread and as the default for new threads, then passed to Win32
		/// through its LCID.
		/// </summary>
		public static System.Globalization.CultureInfo setLocale(string lang=null)
		{
			if (String.IsNullOrEmpty (lang))
				lang = getLang ();
			System.Globalization.CultureInfo ci = null;
			switch (lang)
			{				
				case "zh":
						lang = "zh-CN";
						break;
				case "zh.tra":
						lang = "zh-TW";
						break;
				case "inherit":
						ci = CultureInfo.CurrentCulture;
						break;
			}
			if (ci == null)
				ci = CultureInfo.CreateSpecificCulture (lang);

			if (ci != null)
			{
				Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = ci;
				System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
				System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
				lang = ci.Name;
			}
			int numLangs = 1;
			int lcid = ci.LCID;
			if (lcid > 0)
			{
				SetThreadLocale (lcid);
				SetThreadPreferredUILanguages (MUI_COMPLEX_SCRIPT_FILTER | MUI_LANGUAGE_NAME, lang, ref numLangs);
				SetThreadUILanguage ((UInt16)lcid);
			}
			return ci;
		}

		//
		// Low-Level Registry API for this application:
		//
		protected static int getSettingsInt (RegistryKey gk, string key) { return (int) gk.GetValue( key, 0 ); }
		/// <summary>
		/// Zero deletes the value instead of storing it, so 0 and absent read the same;
		/// setSettingsBool with false therefore removes its value.
		/// </summary>
		protected static void setSettingsInt (RegistryKey gk, string key, int value) 
		{ 
			if (value != 0) {
				gk.SetValue (key, value, RegistryValueKind.DWord);
			} else {
				gk.DeleteValue (key, false);
			} 
		}
		protected static bool getSettingsBool (RegistryKey gk, string key) 
		{ 
			return 0 != getSettingsInt (gk, key);
		}
		protected static void setSettingsBool (RegistryKey gk, string key, bool value) 
		{ 
			setSettingsInt (gk, key, value ? 1 : 0);
		}
		protected static string getSettingsString ( RegistryKey gk, string key) { return (string) gk.GetValue( key, null ); }
		/// <summary>
		/// Null or empty deletes the value, so getSettingsString later returns null rather than "".
		/// </summary>
		protected static void setSettingsString (RegistryKey gk, string key, string value) 
		{ 
			if (String.IsNullOrEmpty(value))
				gk.DeleteValue (key, false);
			else
				gk.SetValue (key, value, RegistryValueKind.String);
		}
			
		/// <summary>
		/// Deletes the group with all its subkeys; a missing group is not an error because
		/// throwOnMissingSubKey is false.
		/// </summary>
		protected static void delGroupKey( string  groupName )
		{
			var rk = getRootKey (true);
			rk.DeleteSubKeyTree (groupName, false);
		}

		// Sub-Key des Anwendungsordners:
		protected static RegistryKey getGroupKey (string groupName, bool writable = false)
		{
			RegistryKey gk = null;
			try
			{
				var rk = getRootKey (writable);
				gk = rk;
				gk = getOrCreateKey (rk, groupName, writable);
				rk.Close ();

			}
			catch (Exception)
			{
			}
			return gk;
		}
			
		/// <summary>
		/// Opens the group without creating it, although getRootKey may create the root key itself.
		/// </summary>
		protected static bool hasGroup (string keyName)
		{
			bool found = false;
			var root = getRootKey ();
			if (root != null)
			{
				var group = root.OpenSubKey (keyName);
				found = (group != null);
			}
			return found;
		}

		// Key des Anwendungsordners HKEY_CURRENT_USER/Software/EVVEBEX/AppName
		// optionally the key can be opened for writing/updating.
		protected static RegistryKey getRootKey (bool writeable = false)
		{
			return getOrCreateKey (REGISTRY_ROOT, writeable);
		}

		private static RegistryKey getOrCreateKey (string keyName, bool writeable=false )
		{
			return getOrCreateKey (Registry.CurrentUser, keyName, writeable);
		}

		// Creates or opens a key within the parent key.
		protected static RegistryKey getOrCreateKey ( RegistryKey parentKey, string keyName, bool writeable=false )
		{
			// Create or open and possibly create the parent key.
			RegistryKey rk = parentKey.OpenSubKey (keyName, writeable);
			if (rk == null)
			{
				RegistryKeyPermissionCheck permCheck = RegistryKeyPermissionCheck.Default;
				RegistryOptions registryOptions = LWebSettings.savePerm ? RegistryOptions.None : RegistryOptions.Volatile;
				rk = parentKey.CreateSubKey (keyName, permCheck, registryOptions);
			}
			return rk;
		}

		/// <summary>
		/// Waits up to one second for the cross-process mutex; on timeout the upgrade is skipped
		/// for this run. Steps run in order, starting one above the stored version: a stored 0 with
		/// registryVersion 1 runs step 1 and then records 1, so later starts do nothing.
		/// </summary>
		private static void checkRegistryVersion()
		{
			RegistryKey rk = getRootKey (true);
			System.Threading.Mutex mutex = new System.Threading.Mutex (false, REG_UPGRADE_MUTEX);
			if (mutex.WaitOne (1000))
			{
				//upgrade to first Registry Version:
				int v = getSettingsInt (rk, RK_REG_VERSION);
				// registry upgrade steps:
				if (v < registryVersion)
				{
					for (int i = v + 1; i <= registryVersion; i++)
						registryUpgradeStep (i);
					setSettingsInt (rk, RK_REG_VERSION, registryVersion);
				}
				mutex.ReleaseMutex ();
			}
			mutex.Close ();
		}

		/// <summary>
		/// Each case upgrades from the version before it; step 1 delegates to
		/// LWebProjectSettings.upgradeAutoStart.
		/// </summary>
		private static void registryUpgradeStep(int v)
		{
			switch (v)
			{
				case 1:
					// check and upgrade any lweb802 autorun entries
					LWebProjectSettings.upgradeAutoStart ();
					break;
			}
		}
	}

}
