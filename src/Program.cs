namespace FenraVan;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Length == 2 && args[0] == "--preview") { using var form = new PatcherForm(preview: true); form.RenderPreview(args[1]); return; }
        Application.Run(new PatcherForm());
    }
}
