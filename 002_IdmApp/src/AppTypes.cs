/*
 * Plain data classes for the app's saved settings, runtime state and usage, serialized with
 * Newtonsoft.Json, with StoreData as the root. Property initializers supply defaults for fields
 * absent from a saved file, since the deserializer constructs each object first and then sets only
 * the properties it finds.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IdmApp
{
    // ---------------- ДАННЫЕ / НАСТРОЙКИ ----------------
    public class ThrottleSettings
    {
        public bool Enabled { get; set; }
        public int RatePct { get; set; } = 20;      // 0–99 (%)
    }

    public class BurstSettings
    {
        public bool Enabled { get; set; } = true;
        public int PerMinMB { get; set; } = 50;   // МБ
        public int CooldownMin { get; set; } = 10; // мин
    }

    public class FreeWindow
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Stored as text rather than as times; the default window runs from 00:00 to 07:00.
        /// </summary>
        public string Start { get; set; } = "00:00";
        public string End { get; set; } = "07:00";
    }

    public class BlockedApp
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class Settings
    {
        public long QuotaBytes { get; set; }
        /// <summary>
        /// Declared as object so it can hold either a number or text; Newtonsoft reads a JSON
        /// integer into an object property as long, matching the 30L default.
        /// </summary>
        public object CycleDays { get; set; } = 30L;     // число дней или "custom" (тогда CustomDays)
        public int CustomDays { get; set; } = 30;
        public string CycleAnchor { get; set; }
        public long DailyCapBytes { get; set; }
        public bool DailyCapExcludeFree { get; set; }
        public bool DailyCapRespectExempts { get; set; } = true;
        public bool BlockOnCycleExhaust { get; set; }
        public bool SaverEnabled { get; set; }
        public bool SaverRespectExempts { get; set; } = true;
        public bool NotifyEnabled { get; set; } = true;
        public string SpeedUnit { get; set; } = "mbps";
        /// <summary>
        /// Replace makes a loaded list take the place of the default {80, 100}, where the default
        /// reuse would append loaded values to it; ProbeHosts below uses the same setting.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<int> ThresholdsPct { get; set; } = new List<int> { 80, 100 };
        public List<long> WarnBytesLeft { get; set; } = new List<long>();
        public FreeWindow FreeWindow { get; set; } = new FreeWindow();
        public List<string> Adapters { get; set; } = new List<string>();
        public ThrottleSettings Throttle { get; set; } = new ThrottleSettings();
        public BurstSettings Burst { get; set; } = new BurstSettings();
        public List<BlockedApp> BlockedApps { get; set; } = new List<BlockedApp>();
        public long PausedUntil { get; set; }
        public bool Autostart { get; set; }
        // Хосты живой проверки связи в диагностике (порт 443).
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> ProbeHosts { get; set; } = new List<string> { "1.1.1.1", "8.8.8.8" };
    }

    public class CapActive
    {
        public string Reason { get; set; }   // cycle | daily
        public long Since { get; set; }
        public bool Strict { get; set; }
    }

    public class CaptureState
    {
        public bool Running { get; set; }
        public long BaseIn { get; set; }
        public long BaseOut { get; set; }
        public long BaseT { get; set; }
        public long DoneIn { get; set; }
        public long DoneOut { get; set; }
        public long DoneSec { get; set; }
        public long DoneT { get; set; }
    }

    public class AppState
    {
        /// <summary>
        /// Nullable so an unknown value stays distinct from false; Meter.Start writes the real
        /// value on each start.
        /// </summary>
        public bool? Elevated { get; set; }
        public bool BlockingDesired { get; set; }
        public bool FreeNightIdle { get; set; }
        public bool DisclaimerShown { get; set; }
        public CapActive CapActive { get; set; }
        public CaptureState Capture { get; set; }
        public long SavedBaseBytes { get; set; }
        public long SavedBaseSec { get; set; }
        /// <summary>
        /// Keyed by strings, which serialize directly as JSON object property names.
        /// </summary>
        public Dictionary<string, bool> WarnedPctCycle { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, bool> WarnedPctDaily { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, bool> WarnedLeft { get; set; } = new Dictionary<string, bool>();
    }

    public class AppUsage
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long In { get; set; }
        public long Out { get; set; }
    }

    public class CycleUsage
    {
        public string Start { get; set; }
        public long TotalIn { get; set; }
        public long TotalOut { get; set; }
        public Dictionary<string, AppUsage> Apps { get; set; } = new Dictionary<string, AppUsage>();
    }

    public class DayUsage
    {
        public long In { get; set; }
        public long Out { get; set; }
        public long FreeIn { get; set; }
        public long FreeOut { get; set; }
        public long EnforceSec { get; set; }
        public Dictionary<string, AppUsage> Apps { get; set; } = new Dictionary<string, AppUsage>();
    }

    public class Usage
    {
        public CycleUsage Cycle { get; set; } = new CycleUsage();
        public Dictionary<string, DayUsage> Daily { get; set; } = new Dictionary<string, DayUsage>();
    }

    public class ExemptApp
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Exempt { get; set; }
    }

    public class StoreData
    {
        public Settings Settings { get; set; } = new Settings();
        public AppState State { get; set; } = new AppState();
        public Usage Usage { get; set; } = new Usage();
        public List<ExemptApp> Apps { get; set; } = new List<ExemptApp>();
    }
}
