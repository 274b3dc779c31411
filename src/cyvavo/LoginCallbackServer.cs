namespace cyvavo
{
    /// <summary>
    /// Holds what the sign-in callback listener received: "&lt;RUNNING/&gt;" while it waits, then
    /// the code or "&lt;ERROR/&gt;".
    /// </summary>
    public class LoginCallbackServer
    {
        public string Token { get; set; }
    }
}
