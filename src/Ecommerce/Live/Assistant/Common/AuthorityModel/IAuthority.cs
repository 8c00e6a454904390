namespace Ecommerce.Live.Assistant.Common.AuthorityModel
{
    /// <summary>
    /// The signed-in account's rights, announced as AuthorityUpdate messages.
    /// </summary>
    interface IAuthority
    {
    }
}
