/*
 * Immutable wrapper around one UserInfo, fixed at construction. Null is stored as given.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class UserLoginSuccess
    {

        public UserInfo Info { get; }
        public UserLoginSuccess(UserInfo uInfo)
        {
            Info = uInfo;
        }
    }
}
