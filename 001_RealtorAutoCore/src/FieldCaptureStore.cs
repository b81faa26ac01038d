/*
 * Defines immutable value shapes passed between device and server, with no behaviour of their own.
 * FieldConflict and FieldConflictException carry the same optional current property document, as a
 * returned value or as a thrown error. A FieldDefinition nests an optional FieldCondition, whose
 * And member can chain further conditions to any depth, and an optional array of FieldAnswerChoice
 * entries. Record equality compares array members such as Values, Options or AnswerChoices by
 * reference, so two definitions built with separate arrays of equal contents are not equal.
 */
namespace RealtorAuto.Core;



/// <summary>

/// The server's receipt for one uploaded field photo: its id, the

/// SHA-256 of the stored bytes, the byte length, the content type, and

/// whether the upload replayed an already accepted photo.

/// </summary>

public sealed record FieldPhotoReceipt(

    Guid PhotoId,

    string Sha256,

    long ByteLength,

    string ContentType,

    bool Replayed);



/// <summary>

/// A conflict answer: the error text plus the current canonical

/// property document, when the server has one.

/// </summary>

public sealed record FieldConflict(

    string Error,

    FieldPropertyDocument? Current);



/// <summary>

/// Raised by <c>PutPropertyAsync</c> when the device's base no longer

/// matches the server's — another device entered fields in between.

/// Carries the current canonical document so the device can render

/// both sides.

/// </summary>

public sealed class FieldConflictException(string message, FieldPropertyDocument? current) : InvalidOperationException(message)

{

    /// <summary>
    /// Set once from the constructor argument and get-only, so handlers see exactly the document
    /// the thrower passed, or null when none was supplied. Because the class derives from
    /// InvalidOperationException, a handler must catch it before any InvalidOperationException
    /// handler, or this document is not reached.
    /// </summary>
    public FieldPropertyDocument? Current { get; } = current;

}



/// <summary>

/// A visibility condition a question shows under. Multiple Values are

/// OR'd observations ("Cabinetry = Wood Finish, Stained"). With

/// <see cref="MatchSelections"/> the Control field's selections are

/// intersected with Values instead of its single answer; with

/// <see cref="And"/> a second condition must hold too. A null condition

/// shows always.

/// </summary>

public sealed record FieldCondition(

    string Key,

    string[] Values,

    bool MatchSelections = false,

    FieldCondition? And = null);



/// <summary>

/// A per-choice answer: the choice's label, its state and its text value.

/// </summary>

/// <param name="Label">The choice's own label — Bedrooms, Full, Fireplace.</param>

/// <param name="State">The answer state, e.g. Answered, Unknown or NotApplicable.</param>

/// <param name="Text">The decimal text, e.g. "2" or "1.5"; empty by default.</param>

public sealed record FieldAnswerChoice(string Label, string State, string Text = "");



/// <param name="Key">Stable dotted key, e.g. "age.year_built".</param>

/// <param name="Label">Plain-language question prompt the device shows.</param>

/// <param name="Section">One of <see cref="FieldSections"/>.</param>

/// <param name="Control">One of <see cref="FieldControls"/>.</param>

/// <param name="Unit">Optional; e.g. "SF", "Year".</param>

/// <param name="Options">Enumerated answer labels for select/select_all.</param>

/// <param name="Categories">Photo-only; the closed observation taxonomy.</param>

/// <param name="Private">True keeps it internal-only, never client-facing.</param>

/// <param name="Description">Photo-only; what a shot of this element should capture.</param>

/// <param name="Kinds">near_* attribute only; the features an adjacency is drawn to.</param>

public sealed record FieldDefinition(

    string Key,

    string Label,

    string Section,

    string Control = "text",

    string? Unit = null,

    string[]? Options = null,

    string[]? Categories = null,

    bool Private = false,

    string Description = "",

    string[]? Kinds = null,

    FieldCondition? ShowWhen = null,

    string[]? WhenAnyRecorded = null,

    FieldAnswerChoice[]? AnswerChoices = null);
