/*
 * Positional records hold one portal listing each, plus a snapshot pairing a broker's listings
 * with a points count.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Playwright;
using RealtorAuto.Core;
using IOFile = System.IO.File;

namespace RealtorAuto.Automation;

public sealed record Portal591InventoryItem(
    string Id,
    string Title,
    long PriceYuan,
    bool Rental,
    Portal591InventoryState State,
    string PublicUrl,
    string EditUrl);

/// <summary>
/// Equality compares Items by array reference, so snapshots with equal listings in different arrays
/// are unequal.
/// </summary>
public sealed record Portal591InventorySnapshot(
    string BrokerId,
    int Points,
    Portal591InventoryItem[] Items);

/// <summary>Name the desktop imports by alias (AppViewModel.RakuyaReview.cs); no caller reads a member of it yet.</summary>
public sealed record Portal591RawFieldReadback;
