namespace Calabash.Platform.Model
{
    /// <summary>
    /// A gift that the room offers.
    /// </summary>
    public class Gift
    {
    }
}
