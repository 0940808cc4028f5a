/// <summary>
/// Turns on visual styles and GDI+-based default text rendering for Windows Forms; Main calls it
/// first, before any form exists.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        //System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        //System.Windows.Forms.Application.SetDefaultFont(new System.Drawing.Font("Segoe UI", 9F));
    }
}
