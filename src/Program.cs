/*
 * Starts the client once per session: a second launch finds the named mutex already owned, shows a
 * notice and exits. Otherwise it initializes fonts and UI and runs ActivationGateForm.
 */
namespace IxreVio;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        using var mutex = new Mutex(true, @"Local\IxreVio.SingleInstance", out var created);
        using var instance = NetFrameworkCompat.SingleInstanceLock();
        if (!created || instance is null)
        {
            MessageBox.Show("IxreVio از قبل در حال اجراست.", "IxreVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        FontBook.Initialize();
        ApplicationConfiguration.Initialize();
        QuavofenCommercialUiBootstrap.Install();
        Form form;
        // An InvalidDataException from building the form ends the process with an error box; other
        // exceptions propagate.
        try { form = new ActivationGateForm(null, null); }
        catch (InvalidDataException)
        {
            MessageBox.Show("هویت ذخیره\u200Cشده این رایانه قابل خواندن نیست. برای جلوگیری از تغییر شناسه، اطلاعات دستگاه بازنویسی نشده است. با مدیر سامانه برای بازیابی امن اطلاعات تماس بگیرید.", "حفاظت از هویت IxreVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Application.Run(form);
    }
}
