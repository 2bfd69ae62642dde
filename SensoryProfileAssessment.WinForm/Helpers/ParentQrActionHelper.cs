using System;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.WinForm.Forms;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Helpers
{
    /// <summary>
    /// The parent QR button of the three assessment entry forms: it opens the parent link screen
    /// for the evaluation, and its caption tells whether a usable link exists.
    /// </summary>
    public static class ParentQrActionHelper
    {
        public static void Execute(IWin32Window owner, long evalId)
        {
            using (var form = new ParentQrManagerForm(evalId))
            {
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// An active link that is neither completed nor expired shows "查看二维码"; no link, a
        /// closed, completed or expired one shows "生成二维码".
        /// </summary>
        public static void RefreshButtonText(Button button, long evalId)
        {
            var link = new ParentFormService().GetActiveLink(AppSession.CurrentUser, evalId, string.Empty);
            var usable = link.Success && link.Data != null && !link.Data.IsCompleted && link.Data.ExpireAt > DateTime.Now;
            button.Text = usable ? "查看二维码" : "生成二维码";
        }
    }
}
