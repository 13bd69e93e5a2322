namespace DorsaRio;

/// <summary>
/// One rule as the parents' portal sends it. Value is a JSON string whose
/// shape depends on Type, e.g. an "app_limit" rule's
/// <c>{"mode":"daily","apps":["win:game.exe"],"minutes":30}</c>.
/// </summary>
public class InstructionRule
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Value { get; set; } = "";
}
