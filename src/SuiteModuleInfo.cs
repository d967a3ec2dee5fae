/// <summary>
/// Holds one suite module's display, launch and unlock data: product id, titles, executable,
/// project folder, admin requirement, unlock state, status text and resolved executable path.
/// </summary>
internal sealed class SuiteModuleInfo
{
    public string ProductId { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string ExeName { get; set; }
    public string ProjectFolder { get; set; }
    public bool RequiresAdmin { get; set; }
    public bool Unlocked { get; set; }
    public string StatusText { get; set; }
    public string ResolvedExePath { get; set; }
}
