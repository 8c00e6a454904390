/*
 * Declares no members, so implementing it requires nothing further.
 */
namespace Ecommerce.Live.Assistant
{
    interface INotifyWindow
    {
    }
}
