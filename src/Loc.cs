using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace WC3Creatures
{
    public static class Loc
    {
        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("English", en);
            loc.AddTranslation("Russian", ru);
            // Если язык уже выбран — Localization не перезагружает перевод при смене языка, значит новые строки надо
            // добавить в активный справочник сразу.
            var l = Localization.instance;
            if (l == null) return;
            // Only the active language's strings are pushed into the live dictionary; the other is
            // picked up through the Jotunn translation when selected.
            var d = l.GetSelectedLanguage() == "Russian" ? ru : en;
            var addWord = AccessTools.Method(typeof(Localization), "AddWord");
            foreach (var kv in d) addWord.Invoke(l, new object[] { kv.Key, kv.Value });
        }
    }
}
