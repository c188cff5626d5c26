/*
 * Turns seconds, timestamps, amounts and names into display strings for a fixed UTC+5 zone.
 * Calendar and clock fields are read only after Local shifts the value to that offset. Text
 * fragments come from L.T keys, and L.Ru chooses between the Ru* and Uz* arrays and unit words.
 * Methods with an optional now fall back to Clock.UtcNow, so passing now gives repeatable results.
 */
using System.Globalization;
using System.Text;

namespace ObsaTia.Core.Text;

/// <summary>
/// Форматирование: длительность, время, даты, деньги, номера телефонов.
/// Все пробелы внутри чисел/суммы — неразрывные (U+00A0), чтобы не переносилось
/// посреди единицы («222 сум», «351 520 сум»).
/// </summary>
public static class Fmt
{
    /// <summary>Неразрывный пробел для чисел/единиц («222 сум» не рвётся).</summary>
    public const char Nbsp = '\u00A0';

    /// <summary>Часовой пояс узбекский (UTC+5, без перехода на летнее время).</summary>
    public static readonly TimeSpan Offset = TimeSpan.FromHours(5);
    public static DateTimeOffset Local(DateTimeOffset t) => t.ToOffset(Offset);
    /// <summary>Текущее время в местном поясе.</summary>
    public static DateTimeOffset Now() => ObsaTia.Core.Clock.UtcNow().ToOffset(Offset);

    /// <summary>Начало дня по местному поясу.</summary>
    public static DateTimeOffset TodayStart(DateTimeOffset? now = null)
    {
        var n = Local(now ?? ObsaTia.Core.Clock.UtcNow());
        // Midnight is built from the local date. At 23:30 UTC the local time is 04:30 the next
        // day, so the result is that next day's 00:00 +05:00.
        return new DateTimeOffset(n.Year, n.Month, n.Day, 0, 0, 0, Offset);
    }

    public static string Duration(double? seconds)
    {
        if (seconds is null || double.IsNaN(seconds.Value) || seconds < 0) return "—";
        var s = (int)Math.Round(seconds.Value);
        // 3725 s gives h=1, m=2, sec=5, shown as "1:02:05". 125 s has no hours and shows as
        // "2:05".
        int h = s / 3600, m = (s % 3600) / 60, sec = s % 60;
        return h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m}:{sec:00}";
    }

    /// <summary>Разговор в словах: «1 ч 5 мин». Ноль — честный «0 сек», не пусто.</summary>
    public static string TalkTime(double seconds)
    {
        string U(int n, string unit) => n.ToString() + Nbsp + L.T("misc." + unit);
        // Negative input is clamped to 0, so it still ends as a "sec" value. Seconds appear only
        // under a minute: 90 s gives "1 min", and 3600 s gives the hour alone.
        int s = (int)Math.Round(Math.Max(0, seconds));
        int h = s / 3600, m = (s % 3600) / 60;
        if (h > 0) return m > 0 ? $"{U(h, "hour")} {U(m, "min")}" : U(h, "hour");
        if (m > 0) return U(m, "min");
        return U(s, "sec");
    }

    /// <summary>
    /// Invariant culture keeps the HH:mm shape the same under any current culture.
    /// </summary>
    public static string Clock(DateTimeOffset t) => Local(t).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Month arrays are indexed by Month - 1.
    /// </summary>
    static readonly string[] UzMonths = { "yanvar", "fevral", "mart", "aprel", "may", "iyun", "iyul", "avgust", "sentabr", "oktabr", "noyabr", "dekabr" };
    static readonly string[] RuMonths = { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };
    static readonly string[] UzMonthsShort = { "yan", "fev", "mar", "apr", "may", "iyn", "iyl", "avg", "sen", "okt", "noy", "dek" };
    static readonly string[] RuMonthsShort = { "янв", "фев", "мар", "апр", "мая", "июн", "июл", "авг", "сен", "окт", "ноя", "дек" };
    // Воскресенье первым — как в .NET DayOfWeek (0=Вс).
    static readonly string[] UzDays = { "Yakshanba", "Dushanba", "Seshanba", "Chorshanba", "Payshanba", "Juma", "Shanba" };
    static readonly string[] RuDays = { "Воскресенье", "Понедельник", "Вторник", "Среда", "Четверг", "Пятница", "Суббота" };

    public static string LongDate(DateTimeOffset t)
    {
        var d = Local(t);
        // «Понедельник, 31 марта» — число с месяцем не переносится посреди.
        return L.Ru ? $"{RuDays[(int)d.DayOfWeek]}, {d.Day}{Nbsp}{RuMonths[d.Month - 1]}" : $"{UzDays[(int)d.DayOfWeek]}, {d.Day}-{UzMonths[d.Month - 1]}";
    }

    public static string Elapsed(double seconds)
    {
        // Hours come from TotalHours, so they keep counting past a day: 90000 s gives "25:00:00",
        // and 225 s gives "0:03:45".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // «1:03:45» / «0:03:45» — длительность без отрезания единственной цифры часов.
        return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>«только что» / «4 мин» / «3 ч» / «12 дн».</summary>
    public static string Ago(TimeSpan t)
    {
        // Negative spans also land here. Each unit is truncated, so 119 minutes reads as 1 hour.
        if (t.TotalMinutes < 1) return L.T("ago.now");
        // неразрывный пробел — чтобы не висело «4 / мин» в конце строки
        Func<string, string> sp = s => s.Replace(' ', Nbsp);
        if (t.TotalHours < 1) return sp(L.T("ago.min", ("n", (int)t.TotalMinutes)));
        if (t.TotalDays < 1) return sp(L.T("ago.hour", ("n", (int)t.TotalHours)));
        return sp(L.T("ago.day", ("n", (int)t.TotalDays)));
    }

    /// <summary>«5 мар» — дата без года (компактные таблицы).</summary>
    public static string ShortDate(DateTimeOffset t)
    {
        var d = Local(t);
        return L.Ru ? $"{d.Day}{Nbsp}{RuMonthsShort[d.Month - 1]}" : $"{d.Day}-{UzMonthsShort[d.Month - 1]}";
    }

    /// <summary>Календарный день (для «сегодня»/«вчера») без времени суток.</summary>
    static int DayNumber(DateTimeOffset t)
    {
        var d = Local(t);
        // Counts local calendar days since 1970, so 23:50 and 00:10 the next morning differ by one
        // day even though they are 20 minutes apart.
        return (int)(new DateTime(d.Year, d.Month, d.Day) - new DateTime(1970, 1, 1)).TotalDays;
    }

    /// <summary>«сейчас» / «17:42» / «вчера, 17:42» / «5 мар, 17:42» — «вчера» по календарю,
    /// а не по 24 ч.</summary>
    public static string When(DateTimeOffset? t, DateTimeOffset? now = null)
    {
        if (t is null) return "";
        var n = now ?? ObsaTia.Core.Clock.UtcNow();
        var t0 = t.Value;
        // The value is positive when t lies in the past.
        var s = (n - t0).TotalSeconds;
        if (Math.Abs(s) < 60) return L.T("misc.now");
        // минуты — не пробелом: «34 / мин назад» осиротевшей цифрой в конце строки.
        if (s > 0 && s < 3600)
            return L.T("misc.minAgo", ("n", (int)(s / 60))).Replace(' ', Nbsp);
        // Times more than an hour ago, and future times beyond a minute, are compared by calendar
        // day. With now at 00:20 and t at 23:10 the previous day, s is 4200, dayDiff is 1, and the
        // result is yesterday plus "23:10". A negative dayDiff or one of 2 or more gives the short
        // date.
        int dayDiff = DayNumber(n) - DayNumber(t0);
        var hm = Clock(t0);
        if (dayDiff == 0) return hm;
        if (dayDiff == 1) return L.T("misc.yesterday") + ", " + hm;
        return ShortDate(t0) + ", " + hm;
    }

    /// <summary>Заголовок группы дня в истории звонков: «Сегодня» / «Вчера» / «Пятница, 31 марта».</summary>
    public static string DayTitle(DateTimeOffset t, DateTimeOffset? now = null)
    {
        // Any diff other than 0 or 1, including future days, falls through to LongDate.
        int diff = DayNumber(now ?? ObsaTia.Core.Clock.UtcNow()) - DayNumber(t);
        if (diff == 0) return L.T("history.today");
        if (diff == 1) return L.T("history.yesterday");
        return LongDate(t);
    }

    /// <summary>1 234 567 — целое с неразрывным пробелом между тысячами.</summary>
    public static string Int(long n)
    {
        // Math.Abs throws OverflowException for long.MinValue.
        var s = Math.Abs(n).ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // A separator goes before a digit when the remaining digit count is a multiple of 3.
            // For "1234567" that happens at i=1 and i=4, giving 1 234 567. The sign is U+2212.
            if (i > 0 && (s.Length - i) % 3 == 0) sb.Append(Nbsp);
            sb.Append(s[i]);
        }
        return (n < 0 ? "−" : "") + sb;
    }

    public static string Money(long amount, string currency = "UZS")
    {
        var cur = currency == "UZS" ? (L.Ru ? "сум" : "soʻm") : currency;
        var abs = Math.Abs(amount);
        string body;
        // At 1,000,000 and above the amount shows as one-decimal millions, so 1,500,000 gives
        // "1,5" and 2,000,000 gives "2". From 10,000 it shows as rounded thousands, so 351,520
        // gives "352". Math.Round rounds halves to even, so 12,500 gives 12. Other currency codes
        // are appended unchanged.
        if (abs >= 1_000_000)
        {
            var m = Math.Round(amount / 1_000_000d, 1);
            // Whole values use the "0" format. Otherwise the invariant '.' becomes a comma.
            body = m.ToString(m % 1 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture).Replace('.', ',') + Nbsp + (L.Ru ? "млн" : "mln");
        }
        else if (abs >= 10_000)
        {
            body = Math.Round(amount / 1000d).ToString(CultureInfo.InvariantCulture) + Nbsp + (L.Ru ? "тыс" : "ming");
        }
        else body = Int(amount);
        return body + Nbsp + cur;
    }

    public static string Initials(string? name, string? fallback = null)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0)
        {
            var d = Phone.DigitsOf(fallback);
            // A blank name falls back to the last two digits of the fallback, or "?" when it has
            // fewer than two.
            return d.Length >= 2 ? d[^2..] : "?";
        }
        var parts = n.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first two words count: "anna maria lee" gives "AM".
        var a = char.ToUpperInvariant(parts[0][0]).ToString();
        var b = parts.Length > 1 ? char.ToUpperInvariant(parts[1][0]).ToString() : "";
        return a + b;
    }

    public static string Hue(string? seed)
    {
        var palette = new[] { "#5B3DF5", "#0B8FD6", "#14A06B", "#E08A00", "#E1306C", "#7C5CFF", "#0FA3A3", "#D9534F" };
        uint h = 0;
        // A ×31 hash wraps in uint, so the same seed always gets the same color. A null or empty
        // seed leaves h at 0 and picks the first color.
        foreach (var c in seed ?? "") h = unchecked(h * 31u + c);
        return palette[h % (uint)palette.Length];
    }

    public static string Greeting(DateTimeOffset? now = null)
    {
        int h = Local(now ?? ObsaTia.Core.Clock.UtcNow()).Hour;
        // Before 11:00 is morning, 11:00 to 17:59 is day, and 18:00 onward is evening.
        return L.T(h < 11 ? "home.morning" : h < 18 ? "home.day" : "home.evening");
    }

    /// <summary>
    /// Returns the first space-separated word, or an empty string.
    /// </summary>
    public static string FirstName(string? name) => (name ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
}
