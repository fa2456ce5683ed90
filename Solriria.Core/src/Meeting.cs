namespace Solriria.Core;

/// <summary>An OS-neutral description of a meeting. No platform types leak out of implementations.</summary>
/// <param name="Title">The meeting title.</param>
/// <param name="Start">The meeting start time.</param>
/// <param name="End">The meeting end time.</param>
/// <param name="Location">An optional human-readable location, e.g. "Meeting room 2.03".</param>
/// <param name="Link">An optional join link, e.g. a Teams/Zoom URL or a phone-dial URI such as "tel:+15551234567".</param>
/// <param name="AllDay">True when the event spans whole days rather than specific times.</param>
public sealed record Meeting(
    string Title,
    DateTimeOffset Start,
    DateTimeOffset End,
    string? Location,
    string? Link,
    bool AllDay);
