/*
 * Empty class that carries no data, so only its type can tell a receiver anything.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class AppExiting
    {
    }
}
