/*
 * Supplies the operator-facing messages in Uzbek or Russian. Every member routes through T, which
 * picks the language from L.Ru each time it is read. The members are getters or methods rather
 * than stored fields, so a change of that flag shows in the next message without rebuilding
 * anything.
 */
namespace ObsaTia.Core.Telephony;

/// <summary>The Uzbek and Russian lines Core itself has to say.</summary>
internal static class PhoneText
{
    /// <summary>
    /// Returns the Russian text when L.Ru is true and the Uzbek text in every other case, so Uzbek
    /// is the fallback.
    /// </summary>
    private static string T(string uz, string ru) => L.Ru ? ru : uz;

    /// <summary>
    /// This and the following short texts describe registration outcomes. Several carry the SIP
    /// status codes they stand for, such as 401/403, 408 and 503, in both languages.
    /// </summary>
    public static string RegRemoved => T("roʻyxatdan chiqarildi", "снят с регистрации");
    public static string RegLost => T("roʻyxat yoʻqolgan", "регистрация потеряна");
    public static string AccountNotCreated => T("hisob yaratilmadi", "аккаунт не создан");
    public static string AuthFailed => T("login yoki parol xato (401/403)", "неверный логин или пароль (401/403)");
    public static string NoReply => T("server javob bermadi (408)", "сервер не ответил (408)");
    public static string Unavailable => T("server mavjud emas (503)", "сервер недоступен (503)");
    public static string NetworkError => T("tarmoq xatosi", "ошибка сети");
    public static string NotConnected => T("Telefon hali ulanmagan", "Телефон ещё не подключён");
    public static string PhoneOff => T("Telefon oʻchirilgan", "Телефон выключен");
    /// <summary>
    /// The line count 3 is written into both texts, so a change in how many lines the engine allows
    /// must be made here too.
    /// </summary>
    public static string AllLinesBusy => T("Barcha liniyalar band (3)", "Все линии заняты (3)");
    /// <summary>
    /// The failure helpers put the reason after a localized prefix without translating it. In
    /// Russian, DialFailed("timeout") gives "Не удалось позвонить: timeout".
    /// </summary>
    public static string DialFailed(string why) => T("Qoʻngʻiroq qilib boʻlmadi: ", "Не удалось позвонить: ") + why;
    public static string AnswerFailed(string why) => T("Javob berib boʻlmadi: ", "Не удалось ответить: ") + why;
    public static string HoldFailed(string why) => T("Kutishga qoʻyib boʻlmadi: ", "Не удалось поставить на удержание: ") + why;
    public static string TransferFailed(string why) => T("Oʻtkazib boʻlmadi: ", "Не удалось перевести: ") + why;
    public static string TransferOff => T("Qoʻngʻiroqni oʻtkazish oʻchirilgan", "Перевод звонков отключён");
    public static string TransferBadTarget => T("Kimga oʻtkazish notoʻgʻri koʻrsatilgan", "Неверно указано, кому перевести");
    public static string TransferNoCall => T("Oʻtkaziladigan qoʻngʻiroq yoʻq", "Нет звонка для перевода");
    public static string ConsultNone => T("Hamkasb bilan suhbat yoʻq", "Нет консультации с коллегой");
    /// <summary>
    /// Reports that the microphone was found muted in Windows and has been turned back on.
    /// </summary>
    public static string MicWasMuted => T("Windows sozlamalarida mikrofon oʻchirilgan edi — yoqildi", "Микрофон был выключен в Windows — включён");
    public static string MicQuiet => T("Windows sozlamalarida mikrofon ovozi juda past — mijoz sizni eshitmasligi mumkin", "В Windows очень тихий микрофон — клиент может вас не слышать");
    public static string SoundDead => T("Ovoz qurilmasi ishlamayapti — quloqchin yoki karnayni tekshiring", "Звуковое устройство не работает — проверьте гарнитуру или динамики");
    public static string MicSilent => T("Mikrofondan ovoz kelmayapti — mijoz sizni eshitmayotgan boʻlishi mumkin. Mikrofonni tekshiring", "С микрофона нет звука — клиент может вас не слышать. Проверьте микрофон");

    public static string AudioNotConnected
        => T("Ovoz qurilmasi ochilmadi — mikrofon va karnayni tekshiring (Sozlamalar)", "Звуковое устройство не открылось — проверьте микрофон и динамики (Настройки)");

    /// <summary>
    /// Walks the operator through the Windows privacy path for the microphone, because Core cannot
    /// change that setting itself.
    /// </summary>
    public static string MicBlocked => T(
        "Windows maxfiylik sozlamalarida mikrofon taqiqlangan — mijoz sizni eshitmaydi. Windows: Sozlamalar → Maxfiylik → Mikrofon → ruxsat bering.",
        "Микрофон запрещён в настройках конфиденциальности Windows — клиент вас не слышит. Windows: Параметры → Конфиденциальность → Микрофон → разрешите.");

    /// <summary>
    /// Tells the operator that the chosen device could not be opened and the Windows default is
    /// used instead.
    /// </summary>
    public static string DeviceFallback => T(
        "Tanlangan ovoz qurilmasi ochilmadi — Windows standart qurilmasi ishlatilmoqda",
        "Выбранное устройство не открылось — используется устройство Windows по умолчанию");

    public static string MicNotOpened => T(
        "Mikrofon ochilmadi — mijoz sizni eshitmaydi. Mikrofonni tekshiring",
        "Микрофон не открылся — клиент вас не слышит. Проверьте микрофон");

    /// <summary>
    /// Unlike AudioNotConnected, this text says the call itself will have no sound.
    /// </summary>
    public static string NoSound => T(
        "Ovoz qurilmasi ochilmadi — qoʻngʻiroqda ovoz boʻlmaydi. Quloqchin va karnayni tekshiring",
        "Звуковое устройство не открылось — в звонке не будет звука. Проверьте гарнитуру и динамики");
}
