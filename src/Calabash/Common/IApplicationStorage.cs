namespace Calabash.Common
{
    /// <summary>
    /// Section/key string values kept for the user under ApplicationDataPath.
    /// </summary>
    public interface IApplicationStorage
    {
        bool GetValue(string section, string key, out string value);

        void SetValue(string section, string key, string value);
    }

    /// <summary>
    /// Section/key string values kept in the program folder, such as the vendor's agent code.
    /// </summary>
    public interface IWorkDirectoryStorage
    {
        bool GetValue(string section, string key, out string value);

        void SetValue(string section, string key, string value);
    }
}
