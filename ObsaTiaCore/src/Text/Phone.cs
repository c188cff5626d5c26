using System.Text;

namespace ObsaTia.Core.Text;

public static class Phone
{
    /// <summary>Неразрывный пробел внутри номера.</summary>
    public const char Nbsp = '\u00A0';

    public static string DigitsOf(string? raw) => new((raw ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Канон: 998XXXXXXXXX (12 цифр подряд) для узб. номеров.
    /// Спецкоды (*160, с #) и короткие/добавочные номера — как есть.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Телефоны вставляют с NBSP/различным пробелом/точками: оставляем только цифры и спец-символы.
        var kept = new string((raw ?? "").Where(c => char.IsDigit(c) || c == '*' || c == '#' || c == '+').ToArray());
        if (kept.Length == 0) return null;

        // спецкод телефонии (*160, *123#) — нормализации не подлежит; '+' убираем.
        if (kept.StartsWith('*') || kept.Contains('#')) return kept.Replace("+", "");

        var d = DigitsOf(kept);
        // "00998..." becomes "998...", so it then meets the 12-digit check.
        if (d.StartsWith("00998")) d = d[2..];
        if (d.Length == 12 && d.StartsWith("998")) return d;
        // The 10-digit domestic form 0XXXXXXXXX has its 0 swapped for 998.
        if (d.Length == 10 && d.StartsWith('0')) return "998" + d[1..];
        if (d.Length == 9) return "998" + d; // 33 123 45 67 → 998331234567
        // добавочный / внутренний номер — оставляем как есть
        return d.Length > 0 ? d : null;
    }

    /// <summary>
    /// Digits only and at most 6 long; an empty string is false.
    /// </summary>
    public static bool IsExtension(string digits)
        => !string.IsNullOrEmpty(digits) && digits.Length <= 6 && digits.All(char.IsDigit);

    /// <summary>+998 90 123 45 67 — с неразрывными пробелами (не рвётся между «+998» и группой).</summary>
    public static string Pretty(string? raw)
    {
        var d = DigitsOf(raw);
        // Service codes (*160, *123#) are shown as stored, as Normalize keeps them.
        if (d.Length == 0 || raw!.StartsWith('*') || raw.Contains('#')) return raw ?? "";
        if (d.Length == 12 && d.StartsWith("998"))
            return $"+998{Nbsp}{d.Substring(3, 2)}{Nbsp}{d.Substring(5, 3)}{Nbsp}{d.Substring(8, 2)}{Nbsp}{d[10..]}";
        // A bare 9-digit local number is shown in full international form.
        if (d.Length == 9) return Pretty("998" + d);
        // коды вроде *160 / 103 — без «+», иначе номер выглядит сломанным
        if (d.Length <= 6) return d;
        return "+" + d;
    }

    /// <summary>
    /// Как в номеронаборе/звонке: не «исправляет» 8xx → 998xx, только пробелы-группы.
    /// Краткие *161, 1234 — без группировки.
    /// </summary>
    public static string AsTyped(string? input)
    {
        var raw = (input ?? "").Trim();
        if (raw.Length == 0) return "";
        // Service codes are echoed exactly as typed.
        if (raw.Contains('*') || raw.Contains('#')) return raw;

        var d = DigitsOf(raw);
        if (d.Length == 0)
            return raw.StartsWith('+') ? "+" : "";

        // A leading '+' or a "998" prefix switches to international display. Foreign numbers after
        // '+' stay ungrouped.
        bool plusIntl = raw.StartsWith('+') || d.StartsWith("998");
        var sb = new StringBuilder();

        if (plusIntl)
        {
            sb.Append('+');
            if (!d.StartsWith("998"))
            {
                sb.Append(d);
                return sb.ToString();
            }
            sb.Append(d.Substring(0, Math.Min(3, d.Length)));
            if (d.Length > 3)
                Group(sb, d.Substring(3));
            return sb.ToString();
        }

        // The length test means LooksMobile is false for anything of 6 digits or fewer, so every
        // short number stays ungrouped.
        if (d.Length <= 6 && (d.Length < 2 || !LooksMobile(d)))
            return d;

        Group(sb, d, leading: false);
        return sb.ToString();
    }

    private static bool LooksMobile(string d)
        => d.Length >= 7;

    /// <param name="leading">false — без пробела перед первой группой (33 123 45 67)</param>
    private static void Group(StringBuilder sb, string d, bool leading = true)
    {
        // Groups follow the 2-3-2-2 pattern. Digits past the ninth are appended to the last group
        // with no space.
        int[] sizes = { 2, 3, 2, 2 };
        int i = 0;
        foreach (var sz in sizes)
        {
            if (i >= d.Length) break;
            if (leading || i > 0) sb.Append(' ');
            int take = Math.Min(sz, d.Length - i);
            sb.Append(d, i, take);
            i += take;
        }
        if (i < d.Length)
        {
            sb.Append(d, i, d.Length - i);
        }
    }

    /// <summary>
    /// Оператор или регион по двузначному коду после 998.
    /// Пусто, если код не из справочника.
    /// </summary>
    public static string Carrier(string? raw)
    {
        var n = Normalize(raw);
        // Only the canonical 12-digit 998 form has an operator code at positions 3 and 4.
        if (n is null || n.Length != 12 || !n.StartsWith("998")) return "";
        return n.Substring(3, 2) switch
        {
            "90" or "91" => "Beeline",
            "93" or "94" or "50" => "Ucell",
            "88" or "97" => "Mobiuz",
            "95" or "99" or "77" => "Uzmobile",
            "33" => "Humans",
            "98" => "Perfectum",
            // стационарные коды регионов
            "71" or "78" or "55" => L.Ru ? "Ташкент" : "Toshkent",
            "70" => L.Ru ? "Ташкентская обл." : "Toshkent viloyati",
            "66" => L.Ru ? "Самарканд" : "Samarqand",
            "65" => L.Ru ? "Бухара" : "Buxoro",
            "73" => L.Ru ? "Фергана" : "Fargʻona",
            "74" => L.Ru ? "Андижан" : "Andijon",
            "69" => L.Ru ? "Наманган" : "Namangan",
            "75" => L.Ru ? "Кашкадарья" : "Qashqadaryo",
            "76" => L.Ru ? "Сурхандарья" : "Surxondaryo",
            "79" => L.Ru ? "Навои" : "Navoiy",
            "72" => L.Ru ? "Джизак" : "Jizzax",
            "67" => L.Ru ? "Сырдарья" : "Sirdaryo",
            "62" => L.Ru ? "Хорезм" : "Xorazm",
            "61" => L.Ru ? "Каракалпакстан" : "Qoraqalpogʻiston",
            _ => "",
        };
    }

    /// <summary>Мобильный ли номер; для коротких кодов/внутренних — false.</summary>
    public static bool IsMobile(string? raw)
    {
        var n = Normalize(raw);
        if (n is null || n.Length != 12 || !n.StartsWith("998")) return false;
        // The list matches the mobile codes in Carrier; a code added in one place must also be
        // added in the other.
        return n.Substring(3, 2) is "90" or "50" or "91" or "93" or "33" or "94" or "88" or "98" or "97" or "77" or "95" or "99";
    }

    /// <summary>Совпадение цифрового кусочка в уже отформатированном номере — для подсветки совпадения.</summary>
    public static bool DigitsMatch(string? number, string? query)
    {
        var q = DigitsOf(query);
        // Queries shorter than three digits never match, so typing one or two digits highlights
        // nothing.
        if (q.Length < 3) return false;
        return DigitsOf(number).Contains(q);
    }
}
