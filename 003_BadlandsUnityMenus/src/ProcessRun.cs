namespace Badlands.Unity.Menus;

/// <summary>One finished run of an executable: its exit code and what it wrote to its output and error streams.</summary>
public sealed class ProcessRun
{
    public ProcessRun(int code, string output, string error)
    {
        Code = code;
        // Missing streams are stored as empty strings, so readers never get null.
        Output = output ?? string.Empty;
        Error = error ?? string.Empty;
    }

    public int Code { get; }

    public string Output { get; }

    public string Error { get; }
}
