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
        public string Start { get; set; } = "00:00";
        public string End { get; set; } = "07:00";
    }

    public class BlockedApp
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
