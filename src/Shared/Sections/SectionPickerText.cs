/*
 * Holds the section picker's UI strings and category display names in English, Arabic and Russian,
 * keyed by a short name or by the XML category element name, and returns the one for a given
 * AmsLanguage.
 */
using System;
using System.Collections.Generic;
using AMSPRO;

namespace DRADEREX.AddIns.Shared.Sections
{
    public static class SectionPickerText
    {
        /// <summary>
        /// Each array is ordered English, Arabic, Russian to match the indexes chosen in Get; Count
        /// and NoLib contain format placeholders for the caller to fill.
        /// </summary>
        static readonly Dictionary<string, string[]> T =
            new Dictionary<string, string[]>
        {
            { "Title",    new[] { "Section library", "مكتبة المقاطع", "Библиотека сечений" } },
            { "Library",  new[] { "Library", "المكتبة", "Библиотека" } },
            { "Category", new[] { "Type", "النوع", "Тип" } },
            { "Search",   new[] { "Search", "بحث", "Поиск" } },
            { "All",      new[] { "All types", "كل الأنواع", "Все типы" } },
            { "Count",    new[] { "{0} of {1} sections", "{0} من {1} مقطع", "{0} из {1} сечений" } },
            { "Ok",       new[] { "Select", "اختيار", "Выбрать" } },
            { "Cancel",   new[] { "Cancel", "إلغاء", "Отмена" } },
            { "Add",      new[] { "Add", "إضافة", "Добавить" } },
            { "Close",    new[] { "Close", "إغلاق", "Закрыть" } },
            { "Browse",   new[] { "Browse…", "استعراض…", "Обзор…" } },
            { "None",     new[] { "(none)", "(لا شيء)", "(нет)" } },
            { "NoLib",    new[] { "No libraries found in:\n{0}",
                                  "لم يتم العثور على مكتبات في:\n{0}",
                                  "Библиотеки не найдены:\n{0}" } },
            { "Area",     new[] { "A", "A", "A" } },

            { "STEEL_I_SECTION",      new[] { "I / H", "I / H", "Двутавр" } },
            { "STEEL_CHANNEL",        new[] { "Channel", "مجرى U", "Швеллер" } },
            { "STEEL_DOUBLE_CHANNEL", new[] { "Double channel", "مجرى مزدوج", "Спаренный швеллер" } },
            { "STEEL_TEE",            new[] { "Tee", "مقطع T", "Тавр" } },
            { "STEEL_ANGLE",          new[] { "Angle", "زاوية L", "Уголок" } },
            { "STEEL_DOUBLE_ANGLE",   new[] { "Double angle", "زاوية مزدوجة", "Спаренный уголок" } },
            { "STEEL_BOX",            new[] { "Box / RHS", "صندوقي", "Коробчатое" } },
            { "STEEL_PIPE",           new[] { "Pipe", "أنبوب", "Труба" } },
            { "CONCRETE_RECTANGLE",   new[] { "Concrete rectangle", "خرساني مستطيل", "Ж/б прямоугольник" } },
            { "CONCRETE_CIRCLE",      new[] { "Concrete circle", "خرساني دائري", "Ж/б круг" } },
            { "GENERAL",              new[] { "General", "عام", "Общее" } },
        };

        /// <summary>
        /// Any language other than Arabic or Russian falls back to English, and an unknown key
        /// comes back unchanged, which CategoryName relies on.
        /// </summary>
        public static string Get(AmsLanguage lang, string key)
        {
            string[] e;
            if (!T.TryGetValue(key, out e)) return key;
            int idx = lang == AmsLanguage.Arabic ? 1
                    : lang == AmsLanguage.Russian ? 2
                    : 0;
            return e[idx];
        }

        /// <summary>
        /// A category with no entry is detected by Get returning the key itself, and is shown with
        /// underscores turned to spaces and lower-cased; for example STEEL_ZED becomes steel zed.
        /// </summary>
        public static string CategoryName(AmsLanguage lang, string cat)
        {
            string t = Get(lang, cat);
            return t == cat ? cat.Replace('_', ' ').ToLowerInvariant() : t;
        }
    }
}
