using System;

namespace cyvavo
{
    /// <summary>
    /// The decrypt-side twin of FormSetPassword: asks for the password of an encrypted file. It
    /// has the same layout and results (Password, Cancelled, ApplyPasswordToFurther), without the
    /// caution about lost passwords and without the link to a key generator.
    /// </summary>
    public class FormGetPassword : FormSetPassword
    {
        public FormGetPassword(String filePath, String operationText, Boolean showApplyToFurther)
            : base(filePath, operationText, showApplyToFurther)
        {
            Text = "Password for decryption";
            cautionText.Visible = false;
            linkLabel2.Visible = false;
        }
    }
}
