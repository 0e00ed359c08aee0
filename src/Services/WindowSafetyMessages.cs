/*
 * Supplies localized text for two target-window warnings, keyed by language tag. Get picks a
 * language's pair of messages, falling back to English when the tag has no entry, then maps a
 * message key to one text of that pair. Languages lists the available tags.
 */
using System.Collections.Generic;
using System.Linq;

namespace FreeAutoClicker.App.Services;

public static class WindowSafetyMessages
{
    /// <summary>
    /// Lookup ignores case, so "ZH-cn" finds the "zh-CN" entry, but tags must otherwise match
    /// exactly, so "pt" or "en-US" fall back to English.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Messages> Values = new Dictionary<string, Messages>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new("More than one visible window matches this binding. Close duplicates or bind a unique window.", "The bound window changed or was replaced. Rebind it before running."),
        ["zh-CN"] = new("多个可见窗口与此绑定匹配。请关闭重复窗口或绑定唯一窗口。", "已绑定的窗口已更改或被替换。请重新绑定后再运行。"),
        ["es"] = new("Más de una ventana visible coincide con este vínculo. Cierra las duplicadas o vincula una ventana única.", "La ventana vinculada cambió o fue reemplazada. Vuelve a vincularla antes de ejecutar."),
        ["pt-BR"] = new("Mais de uma janela visível corresponde a este vínculo. Feche as duplicadas ou vincule uma janela única.", "A janela vinculada mudou ou foi substituída. Vincule-a novamente antes de executar."),
        ["hi-IN"] = new("एक से अधिक दृश्यमान विंडो इस बाइंडिंग से मेल खाती हैं। डुप्लिकेट विंडो बंद करें या किसी विशिष्ट विंडो को बाइंड करें।", "बाइंड की गई विंडो बदल गई है या प्रतिस्थापित कर दी गई है। चलाने से पहले उसे फिर से बाइंड करें।"),
        ["ar"] = new("تتطابق أكثر من نافذة مرئية مع هذا الارتباط. أغلق النوافذ المكررة أو اربط نافذة فريدة.", "تغيرت النافذة المرتبطة أو تم استبدالها. أعد ربطها قبل التشغيل."),
        ["id-ID"] = new("Lebih dari satu jendela terlihat cocok dengan ikatan ini. Tutup duplikat atau ikat jendela yang unik.", "Jendela yang diikat telah berubah atau diganti. Ikat ulang sebelum menjalankan."),
        ["fr"] = new("Plusieurs fenêtres visibles correspondent à cette liaison. Fermez les doublons ou liez une fenêtre unique.", "La fenêtre liée a changé ou a été remplacée. Reliez-la avant l’exécution."),
        ["de"] = new("Mehrere sichtbare Fenster entsprechen dieser Bindung. Schließen Sie Duplikate oder binden Sie ein eindeutiges Fenster.", "Das gebundene Fenster wurde geändert oder ersetzt. Binden Sie es vor dem Start erneut."),
        ["ja-JP"] = new("複数の表示ウィンドウがこのバインドに一致します。重複するウィンドウを閉じるか、一意のウィンドウをバインドしてください。", "バインドしたウィンドウが変更または置き換えられました。実行前に再バインドしてください。")
    };

    /// <summary>
    /// Builds a new array of the tags on each read.
    /// </summary>
    public static IReadOnlyList<string> Languages => Values.Keys.ToArray();

    public static string Get(string language, string key)
    {
        // An unknown tag yields the English pair rather than failing, so "it" returns English
        // text.
        var messages = Values.TryGetValue(language, out var found) ? found : Values["en"];
        // Keys other than the two known ones come back unchanged, so an unrecognized key is shown
        // as its own name.
        return key switch
        {
            "TargetWindowAmbiguous" => messages.Ambiguous,
            "TargetWindowChanged" => messages.Changed,
            _ => key
        };
    }

    /// <summary>
    /// The first text is for an ambiguous match and the second is for a changed or replaced window.
    /// </summary>
    private sealed record Messages(string Ambiguous, string Changed);
}
