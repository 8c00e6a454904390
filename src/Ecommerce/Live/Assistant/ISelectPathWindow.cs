/*
 * Declares no members, so an implementing type takes on no obligations.
 */
namespace Ecommerce.Live.Assistant
{
    interface ISelectPathWindow
    {
    }
}
