namespace ActionClipper.Core;

public enum ActionStatus { Open, InProgress, Done }

public enum ActionPriority { Low, Normal, High, Critical }

/// <summary>A dated note added to an action after it was captured.</summary>
public sealed class FollowUp
{
    public DateTime At { get; set; } = DateTime.Now;
    public string Body { get; set; } = "";
}

/// <summary>One captured action: what has to be done, by whom and by when, with its screenshot.</summary>
public sealed class ActionItem
{
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string? Owner { get; set; }
    public string? OwnerEmail { get; set; }
    public string? Company { get; set; }
    public string? Category { get; set; }
    public ActionPriority Priority { get; set; } = ActionPriority.Normal;
    public ActionStatus Status { get; set; } = ActionStatus.Open;
    public DateTime? DueDate { get; set; }
    public string? Note { get; set; }
    /// <summary>File name of the screenshot inside the captures folder; the full path comes from Store.ImagePath.</summary>
    public string? ImageFile { get; set; }
    public string? SourceApp { get; set; }
    public string? SourceTitle { get; set; }
    // New items get "now", because the touch app never sets either time.
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<FollowUp> FollowUps { get; set; } = new();

    /// <summary>Not done and due before today; an action due today is not overdue yet.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOverdue => Status != ActionStatus.Done && DueDate is { } due && due.Date < DateTime.Today;
}
