/*
 * Reports whether a camera or microphone seems to be in use, and a display name for the app
 * holding it. TryGetActiveApp serialises callers on one lock and reuses its last answer for 150
 * ms. A fresh probe first walks the running processes, matching names against a fixed list or
 * against names plus window-title keywords, and the first hit ends the search. Failing that, it
 * scans the webcam consent keys and then the microphone consent keys, the current-user hive before
 * the local-machine one, and reads start/stop timestamps per app subkey, recursing into nested
 * subkeys. Any exception gives false with an empty name.
 */
using System;
using System.Runtime.InteropServices;
using App2;

namespace App.Calibration
{
    /// <summary>
    /// Detects whether the PC's camera or microphone is currently being
    /// used, and reports which app is using it.
    ///
    /// Two layers:
    ///   1. Known videoconferencing processes, matched by process name and,
    ///      for some of them, by main window title.
    ///   2. The privacy ConsentStore under HKCU/HKLM \Software\Microsoft\Windows\
    ///      CurrentVersion\CapabilityAccessManager\ConsentStore\..., which records
    ///      LastUsedTimeStart / LastUsedTimeStop for each app that held the device.
    /// </summary>
    public static class MediaUsageProbe
    {
        /// <summary>
        /// The same relative path is opened under both HKCU and HKLM by the string-based
        /// ScanConsentStore overload.
        /// </summary>
        private const string WebcamConsentKey = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\webcam";
        private const string MicrophoneConsentKey = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone";

        /// <summary>
        /// Guards the three cache fields below so concurrent callers never see a result from one
        /// probe paired with the app name from another.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// MinValue makes the first call's elapsed time huge, so the first call always runs a real
        /// probe.
        /// </summary>
        private static DateTime lastCheckUtc = DateTime.MinValue;
        private static bool lastResult = false;
        private static string lastApp = string.Empty;

        /// <summary>
        /// Each process name is lowercased before matching. An entry is accepted on a
        /// case-insensitive whole-name match or on an ordinal substring match, so an entry with
        /// uppercase letters can only match the whole name.
        /// </summary>
        private static readonly string[] KnownProcessNames =
        {
            StringTable.GetString164(), StringTable.GetString163(), StringTable.GetString186(), StringTable.GetString187(),
            StringTable.GetString170(), StringTable.GetString176(), StringTable.GetString178(), StringTable.GetString188(),
            StringTable.GetString180(), StringTable.GetString189(), StringTable.GetString190(), StringTable.GetString182(),
            StringTable.GetString191(), StringTable.GetString192(), StringTable.GetString193(), StringTable.GetString194(),
            StringTable.GetString161()
        };

        public static bool TryGetActiveApp(out string appName)
        {
            // Both positive and negative results are cached, so a camera that starts in use can go
            // unreported for up to 150 ms.
            lock (SyncRoot)
            {
                /// Cache the result briefly so frequent polling is cheap.
                if ((DateTime.UtcNow - lastCheckUtc).TotalMilliseconds < 150)
                {
                    appName = lastApp;
                    return lastResult;
                }
                // Probe runs while the lock is held, so callers that arrive during a slow process
                // or registry scan wait for it rather than starting a second scan.
                lastResult = Probe(out appName);
                lastApp = appName;
                lastCheckUtc = DateTime.UtcNow;
                appName = lastApp;
                return lastResult;
            }
        }

        /// <summary>
        /// Returns on the first layer that finds something. Webcam is checked before microphone, so
        /// when both are held, the webcam app is reported.
        /// </summary>
        private static bool Probe(out string appName)
        {
            // The name is set to empty before the try, so it is defined even when an exception
            // makes the method return false.
            appName = string.Empty;
            try
            {
                /// 1. Running video-conferencing process (tells you WHICH app).
                if (FindConferencingProcess(out appName))
                {
                    return true;
                }

                /// 2. Privacy ConsentStore: which app last held the camera/mic.
                string subKey = System.IO.Path.GetFileNameWithoutExtension(
                    System.Environment.ProcessPath ?? string.Empty).ToLowerInvariant();

                // The file name of the running executable, lowercased and without its extension,
                // is passed down so that consent entries for this program are skipped. If
                // ProcessPath is null this becomes an empty string, and nothing is skipped.
                if (ScanConsentStore(WebcamConsentKey, subKey, false, out appName))
                {
                    return true;
                }
                if (ScanConsentStore(MicrophoneConsentKey, subKey, true, out appName))
                {
                    return true;
                }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// For a registry hive, a missing key gives a null root and is passed over. A hit in HKCU
        /// returns before HKLM is opened.
        /// </summary>
        private static bool ScanConsentStore(string keyPath, string ownName, bool microphone, out string appName)
        {
            appName = string.Empty;
            using (var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, false))
            {
                if (root != null && ScanConsentStore(root, ownName, microphone, out appName)) return true;
            }
            using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, false))
            {
                if (root != null && ScanConsentStore(root, ownName, microphone, out appName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Process objects are disposed in the finally block even after an early return. An
        /// exception from one process, such as one that has exited or denies access to its title,
        /// is swallowed, and the loop moves on to the next.
        /// </summary>
        private static bool FindConferencingProcess(out string appName)
        {
            appName = string.Empty;
            try
            {
                var processes = System.Diagnostics.Process.GetProcesses();
                try
                {
                    foreach (var p in processes)
                    {
                        try
                        {
                            string name = p.ProcessName.ToLowerInvariant();
                            // The fixed list is tried before the title-based rules below, so a
                            // process matching both is reported by FriendlyName of the list entry.
                            foreach (string known in KnownProcessNames)
                            {
                                if (name.Equals(known, System.StringComparison.OrdinalIgnoreCase) || name.Contains(known))
                                {
                                    appName = FriendlyName(known); return true;
                                }
                            }
                            if (name.Equals(StringTable.GetString115(), System.StringComparison.OrdinalIgnoreCase)) { appName = StringTable.GetString116(); return true; }
                            // The blocks below require both a name match and a non-empty
                            // MainWindowTitle containing one of several keywords. A running client
                            // with no matching window title is therefore not reported.
                            if (name.Contains(StringTable.GetString117()))
                            {
                                string title = p.MainWindowTitle;
                                if (!string.IsNullOrEmpty(title) && (title.Contains(StringTable.GetString118(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString119(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString120(), System.StringComparison.OrdinalIgnoreCase)))
                                { appName = StringTable.GetString116(); return true; }
                            }
                            if (name.Contains(StringTable.GetString121()))
                            {
                                string title = p.MainWindowTitle;
                                if (!string.IsNullOrEmpty(title) && (title.Contains(StringTable.GetString118(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString120(), System.StringComparison.OrdinalIgnoreCase)))
                                { appName = StringTable.GetString122(); return true; }
                            }
                            if (name.Contains(StringTable.GetString123()))
                            {
                                string title = p.MainWindowTitle;
                                if (!string.IsNullOrEmpty(title) && (title.Contains(StringTable.GetString120(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString124(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString125(), System.StringComparison.OrdinalIgnoreCase)))
                                { appName = StringTable.GetString126(); return true; }
                            }
                            if (name.Contains(StringTable.GetString127()))
                            {
                                string title = p.MainWindowTitle;
                                if (!string.IsNullOrEmpty(title) && (title.Contains(StringTable.GetString120(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString128(), System.StringComparison.OrdinalIgnoreCase)))
                                { appName = StringTable.GetString129(); return true; }
                            }
                            if (name.Equals(StringTable.GetString130()) || name.Equals(StringTable.GetString131()) || name.Equals(StringTable.GetString132()) || name.Equals(StringTable.GetString133()))
                            {
                                string title = p.MainWindowTitle;
                                // The reported name depends on one more title keyword. For
                                // example, a title containing GetString137 reports GetString135,
                                // and otherwise GetString138.
                                if (!string.IsNullOrEmpty(title) && (title.Contains(StringTable.GetString134(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString135(), System.StringComparison.OrdinalIgnoreCase) || title.Contains(StringTable.GetString136(), System.StringComparison.OrdinalIgnoreCase)))
                                { appName = title.Contains(StringTable.GetString137(), System.StringComparison.OrdinalIgnoreCase) ? StringTable.GetString135() : StringTable.GetString138(); return true; }
                            }
                            if (name.Contains(StringTable.GetString139()))
                            {
                                string title = p.MainWindowTitle;
                                if (!string.IsNullOrEmpty(title) && title.Contains(StringTable.GetString120(), System.StringComparison.OrdinalIgnoreCase))
                                { appName = StringTable.GetString140(); return true; }
                            }
                        }
                        catch { }
                    }
                }
                finally
                {
                    foreach (var p in processes) { try { p.Dispose(); } catch { } }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks every app subkey under a consent key and reports the first one that looks active.
        /// Unreadable subkeys are skipped by the per-entry catch. An entry that is not a hit is
        /// searched recursively for nested app entries.
        /// </summary>
        private static bool ScanConsentStore(Microsoft.Win32.RegistryKey key, string ownName, bool microphone, out string appName)
        {
            appName = string.Empty;
            string[] subKeyNames;
            try { subKeyNames = key.GetSubKeyNames(); } catch { return false; }

            // The current time in FILETIME units (100 ns ticks), the unit the stored start/stop
            // values are compared in.
            long now = DateTime.UtcNow.ToFileTimeUtc();

            foreach (var subKeyName in subKeyNames)
            {
                try
                {
                    using (var entry = key.OpenSubKey(subKeyName, false))
                    {
                        if (entry == null) continue;
                        string lower = subKeyName.ToLowerInvariant();
                        // Skips entries whose name contains this program's own executable name, so
                        // its own camera use is never reported.
                        if (!string.IsNullOrEmpty(ownName) && lower.Contains(ownName)) continue;   // skip our own exe
                        if (lower.Contains(StringTable.GetString141()) || lower.Contains(StringTable.GetString142())) continue;

                        // In microphone mode, only conferencing apps count. One container subkey,
                        // matched by exact lowercase name, is descended into instead, and its
                        // children are filtered by the same rule.
                        if (microphone && !IsConferencingApp(subKeyName)) { if (lower == StringTable.GetString143() && ScanConsentStore(entry, ownName, microphone, out appName)) return true; continue; }

                        object startValue = entry.GetValue(StringTable.GetString144());
                        object stopValue = entry.GetValue(StringTable.GetString145());
                        // Both values must be stored as 64-bit integers and start must be
                        // positive. Otherwise the entry is not judged itself and only its subkeys
                        // are searched.
                        if (startValue is long start && stopValue is long stop && start > 0)
                        {
                            // Age is measured from the later of the two stamps. For example, with
                            // start=500 and stop=0 it is now minus 500.
                            long age = now - Math.Max(start, stop);
                            // 648,000,000,000 ticks of 100 ns is 64,800 s, or 18 hours. Older
                            // records are ignored even if they were never closed.
                            if (age < 648000000000L)
                            {
                                // A zero stop, or a start later than the stop, means the latest
                                // session has not ended, so the device counts as held now.
                                if (stop == 0 || start > stop)
                                {
                                    appName = FriendlyName(subKeyName);
                                    // Microphone hits get a suffix appended, so callers can tell
                                    // them apart from camera hits.
                                    if (microphone) appName += StringTable.GetString146();
                                    return true;
                                }
                                // Only the webcam gets this grace period for a session that just
                                // ended. age >= 0 rejects stamps that lie in the future.
                                if (!microphone && age >= 0 && age < 70000000)
                                { /// within ~7 s
                                    appName = FriendlyName(subKeyName);
                                    return true;
                                }
                            }
                        }
                        /// recurse subkeys once per app
                        if (ScanConsentStore(entry, ownName, microphone, out appName)) { return true; }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// A case-insensitive substring test of a registry subkey name against a fixed set of
        /// fragments. It is used only to filter microphone entries.
        /// </summary>
        private static bool IsConferencingApp(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string name = s.ToLowerInvariant();
            return name.Contains(StringTable.GetString123()) || name.Contains(StringTable.GetString121()) || name.Contains(StringTable.GetString147()) || name.Contains(StringTable.GetString117()) || name.Contains(StringTable.GetString115()) || name.Contains(StringTable.GetString127()) || name.Contains(StringTable.GetString139()) || name.Contains(StringTable.GetString148()) || name.Contains(StringTable.GetString149()) || name.Contains(StringTable.GetString150()) || name.Contains(StringTable.GetString151()) || name.Contains(StringTable.GetString152()) || name.Contains(StringTable.GetString153()) || name.Contains(StringTable.GetString154()) || name.Contains(StringTable.GetString155()) || name.Contains(StringTable.GetString156()) || name.Contains(StringTable.GetString157()) || name.Contains(StringTable.GetString158()) || name.Contains(StringTable.GetString159()) || name.Contains(StringTable.GetString160()) || name.Contains(StringTable.GetString161()) || name.Contains(StringTable.GetString130()) || name.Contains(StringTable.GetString131()) || name.Contains(StringTable.GetString132()) || name.Contains(StringTable.GetString133());
        }

        /// <summary>
        /// Reduces a package or path-style name to its last meaningful segment. For example,
        /// "pkg#Vendor.App_1x" becomes "Vendor.App_1x", then "Vendor.App", then "App". It then maps
        /// known fragments to display names in this order, so the first matching rule wins.
        /// </summary>
        private static string FriendlyName(string s)
        {
            try
            {
                string name = s;
                if (name.Contains('#')) { var parts = name.Split('#'); name = parts[parts.Length - 1]; }
                if (name.Contains('_')) name = name.Split('_')[0];
                if (name.Contains('.')) { var parts = name.Split('.'); if (parts.Length > 1) name = parts[^1]; }
                // Drops the last four characters when the name ends with this suffix.
                if (name.EndsWith(StringTable.GetString162(), System.StringComparison.OrdinalIgnoreCase)) name = name[0..^4];
                string lower = name.ToLowerInvariant();
                if (lower.Contains(StringTable.GetString123())) return StringTable.GetString126();
                if (lower.Contains(StringTable.GetString117()) || lower.Contains(StringTable.GetString115())) return StringTable.GetString116();
                if (lower.Contains(StringTable.GetString121())) return StringTable.GetString122();
                if (lower.Contains(StringTable.GetString155()) || lower.Contains(StringTable.GetString156())) return StringTable.GetString135();
                if (lower.Contains(StringTable.GetString127())) return StringTable.GetString129();
                if (lower.Contains(StringTable.GetString139())) return StringTable.GetString140();
                if (lower.Contains(StringTable.GetString163()) || lower.Contains(StringTable.GetString164())) return StringTable.GetString165();
                if (lower.Contains(StringTable.GetString130())) return StringTable.GetString166();
                if (lower.Contains(StringTable.GetString131()) || lower.Contains(StringTable.GetString167())) return StringTable.GetString168();
                if (lower.Contains(StringTable.GetString132())) return StringTable.GetString169();
                if (lower.Contains(StringTable.GetString170())) return StringTable.GetString171();
                if (lower.Contains(StringTable.GetString148())) return StringTable.GetString172();
                if (lower.Contains(StringTable.GetString149())) return StringTable.GetString173();
                if (lower.Contains(StringTable.GetString150()) || lower.Contains(StringTable.GetString151())) return StringTable.GetString174();
                if (lower.Contains(StringTable.GetString152()) || lower.Contains(StringTable.GetString153()) || lower.Contains(StringTable.GetString154())) return StringTable.GetString175();
                if (lower.Contains(StringTable.GetString176())) return StringTable.GetString177();
                if (lower.Contains(StringTable.GetString178())) return StringTable.GetString179();
                if (lower.Contains(StringTable.GetString180())) return StringTable.GetString181();
                if (lower.Contains(StringTable.GetString182())) return StringTable.GetString183();
                if (lower.Contains(StringTable.GetString184()) || lower.Contains(StringTable.GetString161())) return StringTable.GetString185();
                // Names matching no rule are returned stripped, not as the raw input.
                return name;
            }
            catch { }
            // Any exception during stripping returns the input unchanged.
            return s;
        }
    }    
}
