/*
 * Declares one immutable positional record that carries an account's group scan outcome as a
 * single value.
 */
using System.Text.Json;
using Microsoft.Playwright;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Unresolved defaults to null, so callers may leave it out; ExpectedCount may also be null.
/// </summary>
public sealed record GroupScanResult(
    string                              AccountId,
    DateTimeOffset                      At,
    int?                                ExpectedCount,
    bool                                Complete,
    MyGroup[]                           Groups,
    string?                             Note,
    UnresolvedGroup[]? Unresolved = null);
