/*
 * Resolves a UI language code and returns localized text, from a JSON catalog loaded once at
 * construction and from fixed per-language switch expressions. Every lookup goes through Code,
 * which maps the Language setting (or the thread's UI culture when it is "system") to a catalog
 * key, or to "en" otherwise. Get searches that language's catalog, then the English catalog, then
 * returns the key itself. The properties below switch on Code directly, so a change to Language
 * takes effect on the next read without reloading anything.
 */
using System.Globalization;
using System.Text.Json;

namespace Torlevio.Windows;

internal sealed class Localizer
{
    /// <summary>
    /// Outer keys are language codes and inner dictionaries map message keys to text. Get indexes
    /// "en" directly, so the JSON needs an "en" object, or a key missing from the current catalog
    /// throws KeyNotFoundException. Keys use the default ordinal comparer, so "EN" would not match
    /// "en".
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> translations;

    /// <summary>system | en | zh-Hans | ja | ko | de | fr | es | pt | ru | hi | ar</summary>
    public string Language { get; set; } = "system";

    /// <summary>
    /// Reads the file synchronously from the Resources folder beside the executable. A missing file
    /// or JSON that is not an object of string-to-string objects throws here, and the instance is
    /// never built.
    /// </summary>
    public Localizer()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Resources", "locales.json");
        string json = File.ReadAllText(path);
        translations = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)!;
    }

    /// <summary>
    /// Recomputed on every read rather than cached, so each localized property sees the current
    /// Language and culture.
    /// </summary>
    public string Code
    {
        get
        {
            // TwoLetterISOLanguageName drops the region, so a pt-BR or pt-PT UI both yield "pt",
            // and a Japanese UI yields "ja".
            string code = Language == "system"
                ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                : Language;
            // Every Chinese culture reports "zh", and an explicit Language of "zh" gets the same
            // treatment, so both resolve to the catalog's "zh-Hans" entry.
            if (code == "zh") code = "zh-Hans";
            // Codes with no catalog entry, for example "it", fall back to "en". The switch
            // expressions below therefore only ever see a catalog key or "en".
            return translations.ContainsKey(code) ? code : "en";
        }
    }

    /// <summary>
    /// Fallback chain example: Language "de" with a key absent from the German catalog returns the
    /// English text. A key absent from both returns the key string unchanged.
    /// </summary>
    public string Get(string key)
    {
        if (translations.TryGetValue(Code, out var catalog) && catalog.TryGetValue(key, out var value))
            return value;
        // Returning the key keeps the UI from showing an empty string and makes missing
        // translations visible.
        return translations["en"].TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>Website locale (zh-Hans->zh).</summary>
    public string WebsiteCode => Code == "zh-Hans" ? "zh" : Code;

    /// <summary>
    /// Five languages build their singular and plural forms inline. For example, days = 1 with "es"
    /// gives "Prueba: queda 1 día", and days = 3 gives "Prueba: quedan 3 días". Every other code
    /// uses the catalog's "trial_days_remaining" template. In that template, "%d" is replaced with
    /// the number formatted by CurrentCulture, not CurrentUICulture. Because that path goes through
    /// Get, a missing template yields the raw key.
    /// </summary>
    public string TrialDaysRemaining(int days) => Code switch
    {
        "en" => $"Trial: {days} {(days == 1 ? "day" : "days")} remaining",
        "de" => $"Testversion: noch {days} {(days == 1 ? "Tag" : "Tage")}",
        "fr" => $"Essai : encore {days} {(days == 1 ? "jour" : "jours")}",
        "es" => $"Prueba: {(days == 1 ? "queda" : "quedan")} {days} {(days == 1 ? "día" : "días")}",
        "pt" => $"Teste: {(days == 1 ? "falta" : "faltam")} {days} {(days == 1 ? "dia" : "dias")}",
        _ => Get("trial_days_remaining").Replace("%d", days.ToString(CultureInfo.CurrentCulture))
    };

    /// <summary>
    /// These texts live in code, not in the catalog. A language added only to the JSON file gets
    /// the English default arm here. Every code-based property below works the same way.
    /// </summary>
    public string StartUsing => Code switch
    {
        "zh-Hans" => "开始使用",
        "ja" => "使い始める",
        "ko" => "사용 시작",
        "de" => "Loslegen",
        "fr" => "Commencer",
        "es" => "Empezar",
        "pt" => "Começar",
        "ru" => "Начать",
        "hi" => "शुरू करें",
        "ar" => "ابدأ الاستخدام",
        _ => "Start using Torlevio"
    };

    /// <summary>
    /// Hint shown beside the field where a recovery code or license key is entered. Each arm covers
    /// the same two input options.
    /// </summary>
    public string WindowsRestoreHint => Code switch
    {
        "zh-Hans" => "输入 Torlevio 恢复码（例如购买确认邮件中的恢复码），或 Creem 许可证密钥。",
        "ja" => "Torlevio の復旧コード（購入確認メールなど）、または Creem のライセンスキーを入力してください。",
        "ko" => "Torlevio 복구 코드(예: 구매 확인 이메일에 있는 코드) 또는 Creem 라이선스 키를 입력하세요.",
        "de" => "Gib deinen Torlevio-Wiederherstellungscode (zum Beispiel aus der Kaufbestätigung) oder deinen Creem-Lizenzschlüssel ein.",
        "fr" => "Saisissez votre code de récupération Torlevio (par exemple celui de l’e-mail de confirmation) ou votre clé de licence Creem.",
        "es" => "Introduce tu código de recuperación de Torlevio (por ejemplo, el del correo de confirmación) o tu clave de licencia de Creem.",
        "pt" => "Introduza o código de recuperação do Torlevio (por exemplo, o do e-mail de confirmação) ou a chave de licença da Creem.",
        "ru" => "Введите код восстановления Torlevio (например, из письма с подтверждением покупки) или лицензионный ключ Creem.",
        "hi" => "Torlevio रिकवरी कोड (जैसे खरीद की पुष्टि वाले ईमेल में दिया कोड) या Creem लाइसेंस कुंजी दर्ज करें।",
        "ar" => "أدخل رمز استرداد Torlevio (مثل الرمز في رسالة تأكيد الشراء) أو مفتاح ترخيص Creem.",
        _ => "Enter your Torlevio recovery code (for example, from your purchase confirmation email) or your Creem license key."
    };

    /// <summary>
    /// Note shown with the checkout flow. It states that taxes appear at checkout and that
    /// activation follows payment verification automatically.
    /// </summary>
    public string WindowsCheckoutNote => Code switch
    {
        "zh-Hans" => "适用税费将在结账时显示。付款验证后，Torlevio 会自动激活。",
        "ja" => "適用される税金は購入手続きで表示されます。お支払いが確認されると、Torlevio は自動で有効になります。",
        "ko" => "적용되는 세금은 결제 시 표시됩니다. 결제가 확인되면 Klakk가 자동으로 활성화됩니다.",
        "de" => "Anfallende Steuern werden beim Bezahlen angezeigt. Torlevio wird nach Bestätigung der Zahlung automatisch aktiviert.",
        "fr" => "Les taxes applicables sont affichées au moment du paiement. Torlevio s’active automatiquement après vérification du paiement.",
        "es" => "Los impuestos aplicables se muestran al pagar. Torlevio se activa automáticamente al verificarse el pago.",
        "pt" => "Os impostos aplicáveis são apresentados no pagamento. O Torlevio é ativado automaticamente após a confirmação do pagamento.",
        "ru" => "Применимые налоги отображаются при оплате. Torlevio активируется автоматически после подтверждения оплаты.",
        "hi" => "लागू कर चेकआउट पर दिखाए जाते हैं। भुगतान की पुष्टि होने पर Torlevio अपने आप सक्रिय हो जाएगा।",
        "ar" => "تظهر الضرائب المطبقة عند الدفع. يُفعّل Torlevio تلقائيًا بعد التحقق من الدفع.",
        _ => "Applicable taxes are shown at checkout. Torlevio activates automatically after payment is verified."
    };

    /// <summary>
    /// Button label. RecoveryCodeCopied and RecoveryCodeUnavailable below are the success and
    /// failure texts for the same copy action.
    /// </summary>
    public string CopyRecoveryCode => Code switch
    {
        "zh-Hans" => "复制恢复码",
        "ja" => "復旧コードをコピー",
        "ko" => "복구 코드 복사",
        "de" => "Wiederherstellungscode kopieren",
        "fr" => "Copier le code de récupération",
        "es" => "Copiar código de recuperación",
        "pt" => "Copiar código de recuperação",
        "ru" => "Скопировать код восстановления",
        "hi" => "रिकवरी कोड कॉपी करें",
        "ar" => "نسخ رمز الاسترداد",
        _ => "Copy recovery code"
    };

    /// <summary>
    /// Short confirmation text, kept brief in every arm.
    /// </summary>
    public string RecoveryCodeCopied => Code switch
    {
        "zh-Hans" => "已复制",
        "ja" => "コピーしました",
        "ko" => "복사됨",
        "de" => "Kopiert",
        "fr" => "Copié",
        "es" => "Copiado",
        "pt" => "Copiado",
        "ru" => "Скопировано",
        "hi" => "कॉपी हो गया",
        "ar" => "تم النسخ",
        _ => "Copied"
    };

    /// <summary>
    /// Failure message for the copy action, phrased as a complete sentence in each language.
    /// </summary>
    public string RecoveryCodeUnavailable => Code switch
    {
        "zh-Hans" => "无法复制恢复码。",
        "ja" => "復旧コードをコピーできませんでした。",
        "ko" => "복구 코드를 복사할 수 없습니다.",
        "de" => "Der Wiederherstellungscode konnte nicht kopiert werden.",
        "fr" => "Impossible de copier le code de récupération.",
        "es" => "No se pudo copiar el código de recuperación.",
        "pt" => "Não foi possível copiar o código de recuperação.",
        "ru" => "Не удалось скопировать код восстановления.",
        "hi" => "रिकवरी कोड कॉपी नहीं हो सका।",
        "ar" => "تعذّر نسخ رمز الاسترداد.",
        _ => "Could not copy the recovery code."
    };

    /// <summary>
    /// Message for a purchase that cannot continue until the app is updated. It also tells the user
    /// that existing licenses and settings are kept.
    /// </summary>
    public string BillingUpdateRequired => Code switch
    {
        "zh-Hans" => "请先更新 Torlevio，再继续购买。现有许可和设置会保留。",
        "ja" => "購入を続けるには、Torlevio を更新してください。既存のライセンスと設定は保持されます。",
        "ko" => "구매를 계속하려면 Klakk를 업데이트하세요. 기존 라이선스와 설정은 유지됩니다.",
        "de" => "Aktualisiere Torlevio, um den Kauf fortzusetzen. Bestehende Lizenzen und Einstellungen bleiben erhalten.",
        "fr" => "Mettez Torlevio à jour pour poursuivre l’achat. Vos licences et réglages existants sont conservés.",
        "es" => "Actualiza Torlevio para continuar con la compra. Se conservarán tus licencias y ajustes actuales.",
        "pt" => "Atualize o Torlevio para continuar a compra. As licenças e definições existentes serão mantidas.",
        "ru" => "Обновите Torlevio, чтобы продолжить покупку. Существующие лицензии и настройки сохранятся.",
        "hi" => "खरीद जारी रखने के लिए Torlevio अपडेट करें। मौजूदा लाइसेंस और सेटिंग बनी रहेंगी।",
        "ar" => "حدّث Torlevio لمتابعة الشراء. ستُحفظ التراخيص والإعدادات الحالية.",
        _ => "Update Torlevio to continue your purchase. Existing licenses and settings are kept."
    };

    /// <summary>
    /// Generic message for when purchasing cannot be reached. It asks the user to retry later
    /// rather than giving a cause.
    /// </summary>
    public string BillingUnavailable => Code switch
    {
        "zh-Hans" => "购买服务暂时不可用，请稍后重试。",
        "ja" => "購入サービスを一時的に利用できません。後でもう一度お試しください。",
        "ko" => "구매 서비스를 일시적으로 사용할 수 없습니다. 나중에 다시 시도하세요.",
        "de" => "Der Kauf ist derzeit nicht verfügbar. Bitte versuche es später erneut.",
        "fr" => "Le service d’achat est temporairement indisponible. Réessayez plus tard.",
        "es" => "El servicio de compra no está disponible temporalmente. Inténtalo más tarde.",
        "pt" => "O serviço de compra está temporariamente indisponível. Tente novamente mais tarde.",
        "ru" => "Сервис покупки временно недоступен. Попробуйте позже.",
        "hi" => "खरीद सेवा अभी उपलब्ध नहीं है। कृपया बाद में फिर से प्रयास करें।",
        "ar" => "خدمة الشراء غير متاحة مؤقتًا. يرجى المحاولة لاحقًا.",
        _ => "Purchases are temporarily unavailable. Please try again later."
    };

    /// <summary>
    /// Despite the property name, every arm holds only a help contact line, with the same contact
    /// address in each language.
    /// </summary>
    public string WindowsActivationRefused => Code switch
    {
        "zh-Hans" => "如需帮助，请联系 support@helpdesk.example。",
        "ja" => "お困りの場合は support@helpdesk.example へ。",
        "ko" => "도움이 필요하면 support@helpdesk.example으로 문의하세요.",
        "de" => "Hilfe findest du unter support@helpdesk.example.",
        "fr" => "Pour obtenir de l’aide, contactez support@helpdesk.example.",
        "es" => "Si necesitas ayuda, escribe a support@helpdesk.example.",
        "pt" => "Para obter ajuda, contacte support@helpdesk.example.",
        "ru" => "Если нужна помощь, напишите на support@helpdesk.example.",
        "hi" => "कृपया सहायता के लिए support@helpdesk.example पर संपर्क करें।",
        "ar" => "للمساعدة، راسل support@helpdesk.example.",
        _ => "For help, contact support@helpdesk.example."
    };

    /// <summary>
    /// Checkbox label for a tray setting. The German, French, Spanish, Portuguese and Russian arms
    /// refer to the notification area in general rather than the tooltip.
    /// </summary>
    public string TrayName => Code switch
    {
        "zh-Hans" => "在托盘提示中显示应用名称",
        "ja" => "トレイのヒントにアプリ名を表示",
        "ko" => "트레이 설명에 앱 이름 표시",
        "de" => "App-Namen im Infobereich anzeigen",
        "fr" => "Afficher le nom dans la zone de notification",
        "es" => "Mostrar el nombre en el área de notificación",
        "pt" => "Mostrar nome na área de notificação",
        "ru" => "Показывать имя в области уведомлений",
        "hi" => "ट्रे में ऐप का नाम दिखाएँ",
        "ar" => "إظهار اسم التطبيق في منطقة الإعلام",
        _ => "Show app name in tray tooltip"
    };

    /// <summary>
    /// Checkbox label for the tray icon transparency setting, paired with TrayName above.
    /// </summary>
    public string TrayOpacity => Code switch
    {
        "zh-Hans" => "降低托盘图标不透明度",
        "ja" => "トレイアイコンを薄くする",
        "ko" => "트레이 아이콘 투명도 낮추기",
        "de" => "Symbol im Infobereich transparenter machen",
        "fr" => "Réduire l’opacité de l’icône de notification",
        "es" => "Reducir la opacidad del icono de notificación",
        "pt" => "Reduzir a opacidade do ícone de notificação",
        "ru" => "Уменьшить непрозрачность значка в трее",
        "hi" => "ट्रे आइकन की अपारदर्शिता घटाएँ",
        "ar" => "تقليل عتامة أيقونة منطقة الإعلام",
        _ => "Reduce tray icon opacity"
    };

    /// <summary>
    /// Shown when no audio output device is available. Most arms point the user to the Windows
    /// sound settings, and the Chinese arm refers to the system sound settings.
    /// </summary>
    public string AudioUnavailable => Code switch
    {
        "zh-Hans" => "当前没有可用的音频输出。请检查设备连接和系统声音设置。",
        "ja" => "音声出力を利用できません。デバイスの接続とシステムのサウンド設定を確認してください。",
        "ko" => "오디오 출력을 사용할 수 없습니다. 장치 연결과 시스템 사운드 설정을 확인하세요.",
        "de" => "Keine Audioausgabe verfügbar. Prüfe das Gerät und die Windows-Soundeinstellungen.",
        "fr" => "Aucune sortie audio disponible. Vérifiez l’appareil et les paramètres audio de Windows.",
        "es" => "No hay salida de audio disponible. Revisa el dispositivo y la configuración de sonido de Windows.",
        "pt" => "Não há saída de áudio disponível. Verifique o dispositivo e as configurações de som do Windows.",
        "ru" => "Аудиовыход недоступен. Проверьте устройство и настройки звука Windows.",
        "hi" => "ऑडियो आउटपुट उपलब्ध नहीं है। डिवाइस और Windows की ध्वनि सेटिंग जाँचें।",
        "ar" => "خرج الصوت غير متاح. تحقق من اتصال الجهاز وإعدادات الصوت في Windows.",
        _ => "Audio output is unavailable. Check your device and Windows sound settings."
    };
}
