/*
 * Immutable pair of a token and an app id. Both are fixed by the constructor and readable only
 * inside the assembly.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.KuaishouStreamCode
{
    internal class LoginSuccess
    {
        internal string Token { get; }
        internal string AppId { get; }

        public LoginSuccess(string token, string appId)
        {
            Token = token;
            AppId = appId;
        }
    }
}
