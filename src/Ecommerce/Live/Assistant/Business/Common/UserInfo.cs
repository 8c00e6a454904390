/*
 * Plain mutable record of a user's id, nickname, face URL and phone.
 */
namespace Ecommerce.Live.Assistant.Business.Common
{
    public class UserInfo
    {
        public string Id;
        public string NickName;
        public string FaceUrl;
        public string Phone;
    }
}
