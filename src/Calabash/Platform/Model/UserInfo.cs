namespace Calabash.Platform.Model
{
    /// <summary>
    /// A user of a live platform: a viewer or the anchor.
    /// </summary>
    public class UserInfo
    {
        public string Name { get; set; }
    }
}
