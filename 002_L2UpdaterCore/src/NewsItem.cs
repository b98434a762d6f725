using System;

namespace L2Updater.Core;

/// <summary>
/// Date is nullable, so an item may carry no date.
/// </summary>
public sealed record NewsItem(DateOnly? Date, string Title, string Url);
