/*
 * Carries one right, named by Key, and whether the signed-in account currently holds it, as Value.
 */
namespace Ecommerce.Live.Assistant.Common.AuthorityModel.Message
{
    internal class AuthorityUpdate
    {
        public AuthorityUpdate(string key, bool value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public bool Value { get; }
    }
}
