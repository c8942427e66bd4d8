/*
 * Reads the device's two-letter country code on Windows through kernel32. The user's geo name is
 * tried first and the locale name second, and the result is parsed by Region. Any exception is
 * logged as a warning and gives null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
namespace Badlands.Unity.Player
{
	public static class DeviceCountry
	{
		const int LocaleNameLength = 85;
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetUserDefaultGeoName")]
		static extern int GetUserDefaultGeoName(StringBuilder name, int length);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetUserDefaultLocaleName")]
		static extern int GetUserDefaultLocaleName(StringBuilder name, int length);
		public static string Read()
		{
			try { return Region(Platform()); }
			catch (Exception error) { Debug.LogWarning("the device's country could not be read: " + error.Message); return null; }
		}
		/// <summary>
		/// Drops anything from the first '@' or '.', splits on '_' or '-', and takes the last part,
		/// which must be two letters. A lone part must start uppercase. So "en_US.UTF-8" gives
		/// "US", "de-de" gives "DE", "FR" gives "FR", and "en" or "zh-Hans" give null.
		/// </summary>
		public static string Region(string locale)
		{
			if (string.IsNullOrEmpty(locale)) return null;
			string[] parts = locale.Split(new[] { '@', '.' })[0].Split(new[] { '_', '-' });
			string tag = parts[parts.Length - 1];
			if (tag.Length != 2 || !char.IsLetter(tag[0]) || !char.IsLetter(tag[1])) return null;
			if (parts.Length <= 1 && !char.IsUpper(tag[0])) return null;
			return tag.ToUpperInvariant();
		}
		static string Platform()
		{
			StringBuilder name = new StringBuilder(LocaleNameLength);
			// A positive return means the name was written; a missing entry point falls through to
			// the locale name.
			try { if (GetUserDefaultGeoName(name, name.Capacity) > 0) return name.ToString(); }
			catch (EntryPointNotFoundException) { }
			// Clears the buffer so a partly written geo name cannot leak into the locale result.
			name.Clear();
			if (GetUserDefaultLocaleName(name, name.Capacity) <= 0) return null;
			return name.ToString();
		}
	}
}
