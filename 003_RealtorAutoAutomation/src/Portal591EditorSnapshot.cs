/*
 * Holds one read sale form: its id, scraped field values and photo identities.
 */
using System.Collections.Generic;
using RealtorAuto.Core;

namespace RealtorAuto.Automation;

public sealed record Portal591EditorSnapshot(string Id, Dictionary<string, string> Values, string[] PhotoUrls);
