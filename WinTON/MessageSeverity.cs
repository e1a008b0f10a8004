namespace WinTON;

/// <summary>Kind of a themed message, which colours its title.</summary>
public enum MessageSeverity
{
    Information,
    Warning,
    Error,
    Question
}
