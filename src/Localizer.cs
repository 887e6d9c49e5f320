namespace DersKaydedici;

/// <summary>Çevrilmiş dizeler tek noktada toplandı — kontrol ve çalışma zamanı durum dizeleri Localizer.Translate("Türkçe","English").</summary>
internal static class Localizer
{
    /// <summary>Arayüz dili İngilizce.</summary>
    public static readonly bool IsEnglish = true;
    /// <summary>
    /// Only IsEnglish picks the result; both texts must be supplied at every call.
    /// </summary>
    public static string Translate(string tr, string en) => IsEnglish ? en : tr;
    public const string AppName = "DRALETO Screen Record";
}
