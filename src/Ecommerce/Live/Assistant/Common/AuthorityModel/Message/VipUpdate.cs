namespace Ecommerce.Live.Assistant.Common.AuthorityModel.Message
{
    /// <summary>
    /// The account's user and membership information has been fetched.
    /// </summary>
    internal class VipUpdate
    {
    }
}
