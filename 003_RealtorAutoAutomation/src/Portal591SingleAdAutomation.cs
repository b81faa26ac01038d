/*
 * Declares two positional records that only carry values and compute or check nothing themselves.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

/// <summary>
/// Record equality needs all fifteen values to match, with case-sensitive string comparison.
/// </summary>
public sealed record Portal591HistoricalSaveProof(int SchemaVersion, Guid PlanId, string OriginalReceiptSha256, DateTimeOffset ReviewedAt, string HistoricalSourcePath, string HistoricalSourceSha256, long TailOffset, int TailLength, string TailSha256, string HistoricalAssemblyPath, string HistoricalAssemblySha256, int OriginalWorkerPid, DateTimeOffset OriginalSessionClosedAt, string UnappliedReadbackPath, string UnappliedReadbackSha256);

/// <summary>
/// Equality calls each component's own Equals.
/// </summary>
public sealed record Portal591CheckedSaveInput(PortalSaveInputEvidence Evidence, Portal591InventorySnapshot Inventory, Portal591EditorSnapshot Editor);
