namespace Ecommerce.Live.Assistant.Common.AuthorityModel.Message
{
    /// <summary>
    /// Asks for the account's membership to be fetched again.
    /// </summary>
    internal class RefreshAuthority
    {
    }
}
