/*
 * Immutable records hold a client's launch settings, base URL and server lists, an optional Guard
 * and FilesSha256 (null by default), and three site links.
 */
using System.Collections.Generic;

namespace L2Updater.Core;

public sealed record ClientInfo(
    string Id,
    IReadOnlyDictionary<string, string> Title,
    string Exe,
    string Args,
    string Files,
    IReadOnlyList<string> BaseUrls,
    IReadOnlyList<string> Servers,
    string? Guard = null,
    string? FilesSha256 = null);

public sealed record Links(string Site, string Forum, string Cabinet);
