using System.Windows.Forms;

namespace cyvavo
{
    /// <summary>
    /// A form that may be built beside a starting progress dialog: it waits for
    /// WinProgressDialog.StartGate before the base form is built and lets go once first shown.
    /// </summary>
    public class GatedForm : Form
    {
        private bool gated = WinProgressDialog.StartGate.Wait(3000);

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            if (gated)
            {
                gated = false;
                WinProgressDialog.StartGate.Release();
            }
        }
    }
}
