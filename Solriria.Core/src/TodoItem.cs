namespace Solriria.Core;

/// <summary>One line of the notes' to-do list, as todo.json keeps it.</summary>
public sealed class TodoItem
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Done { get; set; }

    /// <summary>When it was added; the open ones are listed oldest first.</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>When it was ticked, null while open; it goes 7 days after.</summary>
    public DateTimeOffset? DoneAt { get; set; }
}
