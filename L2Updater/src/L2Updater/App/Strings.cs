/*
 * Supplies the interface text in two languages: Get picks the English table only when the language
 * code equals "en" ignoring case, and uses the Russian table for every other code, including null.
 * A key missing from the chosen table is returned as is, so a misspelt key shows up on screen as
 * its own name instead of throwing. Several values hold composite format placeholders such as {0}
 * and {1}, so the text that comes back still has to be formatted by whoever shows it.
 */
using System;
using System.Collections.Generic;

namespace L2Updater.App;

internal static class Strings
{
    /// <summary>
    /// Looks up one text in two steps: first pick a table, then look up the key. For example,
    /// ("EN", "btn_play") gives "PLAY", ("de", "btn_play") gives "ИГРАТЬ", and ("en",
    /// "no_such_key") gives "no_such_key". A null key makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public static string Get(string language, string key)
    {
        // The match is exact apart from case, so a regional code such as "en-US" does not match
        // and falls back to the Russian table.
        var dictionary = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? En : Ru;
        // Falling back to the key keeps the UI showing something readable when a key is absent,
        // rather than an empty label or an exception.
        return dictionary.TryGetValue(key, out var value) ? value : key;
    }

    /// <summary>
    /// Russian texts, also the default table. The ordinal comparer makes keys case-sensitive, so
    /// "BTN_PLAY" is not found and comes back unchanged. Both tables carry the same key set; a key
    /// added to only one of them shows as the raw key in the other language.
    /// </summary>
    private static readonly Dictionary<string, string> Ru = new(StringComparer.Ordinal)
    {
        ["app_title"] = "Quavilix Game",
        ["client_label"] = "Клиент:",
        ["folder_label"] = "Папка:",
        ["btn_change_folder"] = "Изменить…",

        ["news_title"] = "Новости",
        ["servers_title"] = "Серверы",
        ["no_news"] = "Нет новостей",
        ["no_servers"] = "Нет данных",

        ["file_label"] = "Файл:",
        ["total_label"] = "Всего:",
        ["status_ready"] = "Готов к обновлению",

        ["btn_site"] = "Сайт",
        ["btn_forum"] = "Форум",
        ["btn_cabinet"] = "Кабинет",
        ["btn_check_all"] = "Проверить все файлы",
        ["btn_play"] = "ИГРАТЬ",
        ["btn_pause"] = "Пауза",
        ["btn_resume"] = "Продолжить",
        ["paused"] = "пауза",
        ["done_big"] = "ГОТОВО",
        ["lang_button"] = "EN",
        ["offline"] = "выключен",
        ["players_suffix"] = "чел.",
        ["empty_folder"] = "—",
        ["zero_percent"] = "0%",
        ["zero_bytes"] = "0 B / 0 B",

        ["folder_required"] = "Выберите папку игры",
        ["folder_dialog"] = "Папка с клиентом игры",
        ["pf_warning"] = "Игра лежит в Program Files: для обновления могут понадобиться права администратора. Лучше перенести её, например, в C:\\Games.",
        ["status_loading"] = "Загрузка списка клиентов…",
        ["status_checking"] = "Проверка файлов…",
        ["status_done"] = "Готово: скачано {0}, удалено {1}",
        ["status_all_ok"] = "Все файлы в порядке",
        ["err_tampered"] = "Файлы обновления повреждены или подделаны. Сообщите администрации.",
        ["err_update"] = "Не удалось обновить: {0}",
        ["err_unknown"] = "Неизвестная ошибка: {0}",
        ["err_timeout"] = "превышено время ожидания",
        ["err_launch"] = "Не удалось запустить игру: {0}",
        ["status_guard"] = "Проверка защиты…",
        ["guard_vm"] = "Запуск игры в виртуальной машине запрещён.",
        ["guard_untrusted"] = "Не удалось проверить подлинность сервера. Игра не запущена.",
        ["guard_rejected"] = "Сервер отклонил проверку компьютера. Обратитесь в поддержку.",
        ["guard_outdated"] = "Эта версия программы устарела. Скачайте новую с сайта quavilix.com.",
        ["no_clients"] = "Нет доступных клиентов",
        ["less_than_minute"] = "< 1 мин",
        ["minutes"] = "{0} мин",
        ["per_second"] = "/с",
        ["status_self_update"] = "Обновление программы до версии {0}…",
        ["err_self_update"] = "Не удалось обновить программу: {0}",
    };

    /// <summary>
    /// English texts, keyed the same way as the Russian table. In each table, "lang_button" holds
    /// the code of the other language ("RU" here, "EN" in the Russian table). Placeholder numbering
    /// in format strings such as "status_done" must match the Russian text, since the same
    /// arguments fill both.
    /// </summary>
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["app_title"] = "Quavilix Game",
        ["client_label"] = "Client:",
        ["folder_label"] = "Folder:",
        ["btn_change_folder"] = "Change…",

        ["news_title"] = "News",
        ["servers_title"] = "Servers",
        ["no_news"] = "No news",
        ["no_servers"] = "No data",

        ["file_label"] = "File:",
        ["total_label"] = "Total:",
        ["status_ready"] = "Ready to update",

        ["btn_site"] = "Website",
        ["btn_forum"] = "Forum",
        ["btn_cabinet"] = "Dashboard",
        ["btn_check_all"] = "Check all files",
        ["btn_play"] = "PLAY",
        ["btn_pause"] = "Pause",
        ["btn_resume"] = "Resume",
        ["paused"] = "paused",
        ["done_big"] = "DONE",
        ["lang_button"] = "RU",
        ["offline"] = "offline",
        ["players_suffix"] = "players",
        ["empty_folder"] = "—",
        ["zero_percent"] = "0%",
        ["zero_bytes"] = "0 B / 0 B",

        ["folder_required"] = "Choose the game folder",
        ["folder_dialog"] = "Game client folder",
        ["pf_warning"] = "The game is in Program Files: updating there may need administrator rights. It is better to move it, for example to C:\\Games.",
        ["status_loading"] = "Loading client list…",
        ["status_checking"] = "Checking files…",
        ["status_done"] = "Done: downloaded {0}, deleted {1}",
        ["status_all_ok"] = "All files are fine",
        ["err_tampered"] = "Update files are damaged or forged. Tell the administration.",
        ["err_update"] = "Update failed: {0}",
        ["err_unknown"] = "Unknown error: {0}",
        ["err_timeout"] = "timed out",
        ["err_launch"] = "Could not start the game: {0}",
        ["status_guard"] = "Checking protection…",
        ["guard_vm"] = "Running the game in a virtual machine is not allowed.",
        ["guard_untrusted"] = "Could not verify the server. The game was not started.",
        ["guard_rejected"] = "The server rejected the computer check. Contact support.",
        ["guard_outdated"] = "This version of the program is outdated. Download the new one from quavilix.com.",
        ["no_clients"] = "No clients available",
        ["less_than_minute"] = "< 1 min",
        ["minutes"] = "{0} min",
        ["per_second"] = "/s",
        ["status_self_update"] = "Updating the program to version {0}…",
        ["err_self_update"] = "Could not update the program: {0}",
    };
}
