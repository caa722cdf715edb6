/*
 * Sealed records with value equality hold badge text with a tone, label-value pairs and
 * question-answer pairs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZensaVik.Contracts;

/// <summary>
/// Tone falls back to EmailTone.Blue when the caller omits it.
/// </summary>
public sealed record EmailPill(string Text, EmailTone Tone = EmailTone.Blue);

public sealed record EmailFact(string Label, string Value);

public sealed record EmailTip(string Question, string Answer);
