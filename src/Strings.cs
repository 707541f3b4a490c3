/*
 * Holds every panel text in two key-to-text tables and chooses between them through the static
 * Lang field, which every lookup reads. Changing Lang therefore switches all later calls at once.
 * Only "fa" selects Persian and right-to-left layout; any other value gives English. T looks up a
 * key and fills its placeholders. Error maps an error code to its "e_" text, or to the general
 * error when the code is unknown.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Pritanex.Revit;

/// <summary>
/// Every text of the panel in English and Persian. T falls back to English, then to the key.
/// Error texts live under "e_" plus the error code.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Shared by the whole process. Texts already fetched keep the language that was set when they
    /// were fetched.
    /// </summary>
    public static string Lang = "en";
    /// <summary>
    /// Derived from Lang on each read, so it can never disagree with it.
    /// </summary>
    public static bool Rtl => Lang == "fa";

    /// <summary>
    /// The English table is the fallback for every key. It also decides which error codes are
    /// known, because Error checks only this table for "e_" plus the code. An unknown code such as
    /// "timeout" gives the general error, "Something went wrong (timeout).", in English.
    /// </summary>
    static readonly Dictionary<string, string> en = new()
    {
        ["intro"] = "Sign in to your vr-tecture account to publish this view as a walkable tour and to use the material library.",
        ["connect"] = "Connect to vr-tecture",
        ["disconnect"] = "Disconnect",
        ["approve"] = "A page has opened in your browser. Check that it shows this code, then approve:",
        ["open_again"] = "Open the page again",
        ["cancel"] = "Cancel",
        ["new_tour"] = "New tour",
        ["existing_tour"] = "Existing tour",
        ["replaces"] = "Publishing replaces the model of the chosen style.",
        ["use_view"] = "Start from this view's camera",
        ["use_stops"] = "Add the other perspective views as stops",
        ["tex_limit"] = "Textures",
        ["tex_original"] = "Original size",
        ["check"] = "Check the export",
        ["check_counts"] = "{0} triangles · {1} materials, {2} from the library",
        ["publish"] = "Publish",
        ["published"] = "Published.",
        ["exporting"] = "Exporting the view…",
        ["uploading"] = "Uploading {0:0.0} MB…",
        ["open_tour"] = "Open tour",
        ["copy_link"] = "Copy link",
        ["copied"] = "Link copied.",
        ["library_intro"] = "Browse the vr-tecture material library and add its materials to this project.",
        ["load_library"] = "Load library",
        ["add"] = "Add to project",
        ["applied"] = "“{0}” was added to the project.",
        ["exists"] = "“{0}” is already in the project.",
        ["all"] = "All categories",
        ["repeat"] = "Repeats every {0} m",
        ["tour_title"] = "Tour title",
        ["tour"] = "Tour",
        ["space"] = "Space",
        ["space_name"] = "Space name",
        ["style"] = "Style",
        ["style_name"] = "Style name",
        ["tab_publish"] = "Publish",
        ["tab_library"] = "Library",
        ["new_space"] = "+ New space",
        ["new_style"] = "+ New style",
        ["plan"] = "{0} plan",
        ["connected"] = "Connected.",
        ["disconnected"] = "Disconnected.",
        ["untitled"] = "Untitled tour",
        ["view_note"] = "View: {0}",
        ["n_missing_tex"] = "{0} texture(s) not found: {1}",
        ["n_tex_scaled"] = "{0} texture(s) made smaller",
        ["w_heavy"] = "A very heavy model: the tour may open slowly on phones.",
        ["err_export"] = "The export failed ({0}).",
        ["err_other"] = "Something went wrong ({0}).",
        ["e_link_expired"] = "The sign-in link has expired. Connect again.",
        ["e_link_unknown"] = "The sign-in link is not known. Connect again.",
        ["e_store"] = "The sign-in could not be saved on this computer.",
        ["e_token"] = "Your session has ended. Connect again.",
        ["e_network"] = "vr-tecture could not be reached. Check the connection.",
        ["e_no_view"] = "The project has no 3D view.",
        ["e_empty"] = "The view shows nothing to export.",
        ["e_size"] = "The model is over 40 MB. Hide elements or lower the texture size.",
        ["e_bad_request"] = "vr-tecture refused the request.",
        ["e_bad_file"] = "vr-tecture refused the model file.",
        ["e_not_found"] = "The tour, space or style no longer exists. Reload the lists with ↻.",
    };

    /// <summary>
    /// Uses the same keys as the English table, and a key left out here falls back to English.
    /// Placeholders must keep the same numbers and count as in English, because both tables are
    /// filled from the same arguments.
    /// </summary>
    static readonly Dictionary<string, string> fa = new()
    {
        ["intro"] = "برای انتشار این نما به صورت تور گشت‌پذیر و استفاده از کتابخانهٔ متریال، به حساب vr-tecture خود وارد شوید.",
        ["connect"] = "اتصال به vr-tecture",
        ["disconnect"] = "قطع اتصال",
        ["approve"] = "صفحه‌ای در مرورگر باز شد. ببینید همین کد را نشان می‌دهد، سپس تأیید کنید:",
        ["open_again"] = "باز کردن دوبارهٔ صفحه",
        ["cancel"] = "انصراف",
        ["new_tour"] = "تور جدید",
        ["existing_tour"] = "تور موجود",
        ["replaces"] = "انتشار، مدل سبک انتخاب‌شده را جایگزین می‌کند.",
        ["use_view"] = "شروع از دوربین این نما",
        ["use_stops"] = "افزودن دیگر نماهای پرسپکتیو به عنوان ایستگاه",
        ["tex_limit"] = "بافت‌ها",
        ["tex_original"] = "اندازهٔ اصلی",
        ["check"] = "بررسی خروجی",
        ["check_counts"] = "{0} مثلث · {1} متریال، {2} از کتابخانه",
        ["publish"] = "انتشار",
        ["published"] = "منتشر شد.",
        ["exporting"] = "در حال گرفتن خروجی از نما…",
        ["uploading"] = "در حال بارگذاری {0:0.0} مگابایت…",
        ["open_tour"] = "باز کردن تور",
        ["copy_link"] = "کپی پیوند",
        ["copied"] = "پیوند کپی شد.",
        ["library_intro"] = "کتابخانهٔ متریال vr-tecture را ببینید و متریال‌های آن را به این پروژه بیفزایید.",
        ["load_library"] = "بارگیری کتابخانه",
        ["add"] = "افزودن به پروژه",
        ["applied"] = "«{0}» به پروژه افزوده شد.",
        ["exists"] = "«{0}» از پیش در پروژه هست.",
        ["all"] = "همهٔ دسته‌ها",
        ["repeat"] = "تکرار هر {0} متر",
        ["tour_title"] = "عنوان تور",
        ["tour"] = "تور",
        ["space"] = "فضا",
        ["space_name"] = "نام فضا",
        ["style"] = "سبک",
        ["style_name"] = "نام سبک",
        ["tab_publish"] = "انتشار",
        ["tab_library"] = "کتابخانه",
        ["new_space"] = "+ فضای جدید",
        ["new_style"] = "+ سبک جدید",
        ["plan"] = "طرح {0}",
        ["connected"] = "متصل شد.",
        ["disconnected"] = "اتصال قطع شد.",
        ["untitled"] = "تور بی‌نام",
        ["view_note"] = "نما: {0}",
        ["n_missing_tex"] = "{0} بافت پیدا نشد: {1}",
        ["n_tex_scaled"] = "{0} بافت کوچک شد",
        ["w_heavy"] = "مدل بسیار سنگین است: تور ممکن است روی گوشی کند باز شود.",
        ["err_export"] = "گرفتن خروجی ناموفق بود ({0}).",
        ["err_other"] = "خطایی رخ داد ({0}).",
        ["e_link_expired"] = "پیوند ورود منقضی شده است. دوباره متصل شوید.",
        ["e_link_unknown"] = "پیوند ورود شناخته نشد. دوباره متصل شوید.",
        ["e_store"] = "ورود روی این رایانه ذخیره نشد.",
        ["e_token"] = "نشست شما پایان یافته است. دوباره متصل شوید.",
        ["e_network"] = "دسترسی به vr-tecture ممکن نشد. اتصال را بررسی کنید.",
        ["e_no_view"] = "پروژه نمای سه‌بعدی ندارد.",
        ["e_empty"] = "این نما چیزی برای خروجی نشان نمی‌دهد.",
        ["e_size"] = "مدل بیش از ۴۰ مگابایت است. عناصری را پنهان کنید یا اندازهٔ بافت را کم کنید.",
        ["e_bad_request"] = "vr-tecture درخواست را نپذیرفت.",
        ["e_bad_file"] = "vr-tecture فایل مدل را نپذیرفت.",
        ["e_not_found"] = "این تور، فضا یا سبک دیگر وجود ندارد. فهرست‌ها را با ↻ تازه کنید.",
    };

    /// <summary>The text for a key in the current language, formatted with the arguments.</summary>
    public static string T(string key, params object[] args)
    {
        // Tries the current language's table first, then English, then the key itself, so a
        // missing key shows up as its own name instead of throwing. In English both lookups hit
        // the same table.
        if (!(Rtl ? fa : en).TryGetValue(key, out var text) && !en.TryGetValue(key, out text)) text = key;
        // Without arguments the text is returned as stored, braces included. With arguments, the
        // invariant culture fixes the digits and the decimal point in both languages.
        // T("check_counts", 1200, 8, 3) gives "1200 triangles · 8 materials, 3 from the library",
        // and T("uploading", 12.34) gives "Uploading 12.3 MB…". A placeholder number beyond the
        // given arguments makes string.Format throw a FormatException.
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    /// <summary>The text for an error code; an unknown code gives the general error with the code.</summary>
    public static string Error(string code) => en.ContainsKey("e_" + code) ? T("e_" + code) : T("err_other", code);
}
