namespace GallaLin;

public sealed class TaskItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public long ListId { get; set; }
    public string ListName { get; set; } = "";
    public string Color { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// yyyy-MM-dd, or null for no date.
    /// </summary>
    public string? Due { get; set; }
    public long? Reminder { get; set; }
    public long? Delivered { get; set; }
    public long Created { get; set; }
    public long Updated { get; set; }
    public long? Completed { get; set; }
    public int ChecklistDone { get; set; }
    public int ChecklistTotal { get; set; }
    public string Group { get; set; } = "";
    public bool CanEdit { get; set; } = true;
    public bool IsDone => Completed is not null;
    public bool IsCompleted => IsDone;
    public bool Open => !IsDone;
    /// <summary>
    /// Turning it off drops the reminder; there is nothing to turn on without a time.
    /// </summary>
    public bool Remind { get => Reminder is not null; set { if (!value) Reminder = null; } }
    public int ChecklistPercent => new ChecklistProgress(ChecklistDone, ChecklistTotal).Percent;
}
